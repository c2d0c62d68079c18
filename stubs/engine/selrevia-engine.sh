#!/usr/bin/env bash
# Stand-in for the Selrevia server-side engine (selrevia-engine.sh), which is not in the source.
# The program embeds this file and uploads it with every operation (EngineRemoteCommandBuilder),
# then runs `bash selrevia-engine.sh machine <verb> --option value ...` as root. It does the real
# work of each verb on this machine and answers in the program's event-line format: one JSON
# object per line,
#   {"protocolVersion":1,"operationId":"..","sequence":n,"type":"snake_case","occurredAt":"ISO-8601","data":{..}}
# An operation's state lives in /var/lib/selrevia/operations/<operation-id>/: events.jsonl (every
# event, sequences 1, 2, 3 ...), state.json ({operationId, state, lastSequence, updatedAt}),
# engine.log, and actions/<action-id>.json plus .decision for questions the operation asks.
#
# Exit codes: 0 done; 1 the operation failed; 2 bad usage (unknown verb, missing or invalid
# option); 3 the named operation item does not exist. 85, 86 and 87 belong to the launch commands.
#
# Layout: shared helpers first, then one section per verb group, then the dispatch at the end.
# A new verb adds a `verb_<name>` function in its own section and a line in `main`.
set -euo pipefail
shopt -s inherit_errexit
umask 077

readonly PROTOCOL_VERSION=1
readonly OPERATIONS_DIR=/var/lib/selrevia/operations

# ===================================================================================== helpers

# die <message>: prints the message on stderr and exits 2 (bad usage).
die() {
	echo "selrevia-engine: $*" >&2
	exit 2
}

# The options after the verb: `--name value` pairs, or `--name` alone (value "true").
OPTION_NAMES=()
OPTION_VALUES=()
parse_options() {
	while [ $# -gt 0 ]; do
		[[ $1 == --?* ]] || die "unexpected argument: $1"
		OPTION_NAMES+=("${1#--}")
		if [ $# -ge 2 ] && [[ $2 != --* ]]; then
			OPTION_VALUES+=("$2")
			shift 2
		else
			OPTION_VALUES+=(true)
			shift
		fi
	done
}

# opt <name> [default]: prints the option's last value, else the default; without a default a
# missing option is a usage error.
opt() {
	local i found=false value=
	for i in "${!OPTION_NAMES[@]}"; do
		if [ "${OPTION_NAMES[$i]}" = "$1" ]; then
			value=${OPTION_VALUES[$i]}
			found=true
		fi
	done
	if $found; then
		printf '%s' "$value"
	elif [ $# -ge 2 ]; then
		printf '%s' "$2"
	else
		die "missing option --$1"
	fi
}

# opt_all <name>: prints every value of a repeated option, one per line.
opt_all() {
	local i
	for i in "${!OPTION_NAMES[@]}"; do
		[ "${OPTION_NAMES[$i]}" = "$1" ] && printf '%s\n' "${OPTION_VALUES[$i]}"
	done
	return 0
}

# has_opt <name>: true when the option was given (flags such as --include-qdrant-data).
has_opt() {
	local name
	for name in "${OPTION_NAMES[@]}"; do
		[ "$name" = "$1" ] && return 0
	done
	return 1
}

# valid_id <value>: 1 to 128 ASCII letters, digits, '_' or '-' (the program's id rule).
valid_id() {
	[[ $1 =~ ^[A-Za-z0-9_-]{1,128}$ ]]
}

# id_opt <name>: prints the option's value after checking it is a valid id.
id_opt() {
	local value
	value=$(opt "$1")
	valid_id "$value" || die "invalid --$1"
	printf '%s' "$value"
}

# operation_dir <op>: the operation's state folder (not created).
operation_dir() {
	printf '%s/%s' "$OPERATIONS_DIR" "$1"
}

# now: the current UTC time in ISO-8601 with milliseconds.
now() {
	date -u +%Y-%m-%dT%H:%M:%S.%3NZ
}

# json_object <key=string | key:=json>...: prints a compact JSON object; `key=value` gives a string,
# `key:=value` inserts value as JSON (numbers, booleans, null, arrays, objects).
json_object() {
	local pair key index=0 filter='{}'
	local arguments=()
	for pair in "$@"; do
		key=${pair%%:=*}
		if [[ $pair == *:=* && $key != *=* ]]; then
			arguments+=(--argjson "v$index" "${pair#*:=}")
		else
			key=${pair%%=*}
			arguments+=(--arg "v$index" "${pair#*=}")
		fi
		filter+=" + {\"$key\": \$v$index}"
		index=$((index + 1))
	done
	jq -nc "${arguments[@]}" "$filter"
}

# log <op> <message...>: appends a time-stamped line to the operation's engine.log.
log() {
	local op=$1 dir
	shift
	dir=$(operation_dir "$op")
	install -d -m 700 "$dir"
	printf '%s %s\n' "$(now)" "$*" >>"$dir/engine.log"
}

# Set to true by synchronous verbs: emit_event then also prints each event line on stdout.
ECHO_EVENTS=false

# emit_event <op> <type> [json-object]: appends the event to events.jsonl with the next sequence
# (under flock on the operation's .lock) and rewrites state.json. The state follows the type:
# operation_succeeded/failed/cancelled -> succeeded/failed/cancelled, action_required ->
# waiting_for_action, any other *_completed but phase_completed (the last event of a synchronous
# verb) -> completed, everything else -> running.
emit_event() {
	local op=$1 type=$2 data=${3:-"{}"} dir last sequence state line at
	dir=$(operation_dir "$op")
	install -d -m 700 "$dir"
	jq -e 'type == "object"' >/dev/null 2>&1 <<<"$data" || die "the data of $type is no JSON object"
	case $type in
		operation_succeeded) state=succeeded ;;
		operation_failed) state=failed ;;
		operation_cancelled) state=cancelled ;;
		action_required) state=waiting_for_action ;;
		phase_completed) state=running ;;
		*_completed) state=completed ;;
		*) state=running ;;
	esac
	{
		flock 8
		last=0
		[ -s "$dir/events.jsonl" ] && last=$(tail -n 1 "$dir/events.jsonl" | jq -r '.sequence')
		sequence=$((last + 1))
		at=$(now)
		line=$(jq -nc --arg op "$op" --argjson sequence "$sequence" --arg type "$type" --arg at "$at" \
			--argjson data "$data" --argjson version "$PROTOCOL_VERSION" \
			'{protocolVersion: $version, operationId: $op, sequence: $sequence, type: $type, occurredAt: $at, data: $data}')
		printf '%s\n' "$line" >>"$dir/events.jsonl"
		jq -nc --arg op "$op" --arg state "$state" --argjson sequence "$sequence" --arg at "$at" \
			'{operationId: $op, state: $state, lastSequence: $sequence, updatedAt: $at}' >"$dir/state.json.tmp"
		mv -f "$dir/state.json.tmp" "$dir/state.json"
	} 8>>"$dir/.lock"
	if $ECHO_EVENTS; then
		printf '%s\n' "$line"
	fi
}

# last_sequence <op>: the operation's last event sequence, 0 when it has none.
last_sequence() {
	local file
	file=$(operation_dir "$1")/events.jsonl
	if [ -s "$file" ]; then
		tail -n 1 "$file" | jq -r '.sequence'
	else
		echo 0
	fi
}

# run_phase <op> <phase-id> <command> [args...]: emits phase_started {phaseId}, runs the command
# in a subshell with errexit (its output goes to engine.log), then emits phase_completed
# {phaseId}, or phase_failed {phaseId, exitCode} and returns the command's exit code.
run_phase() {
	local op=$1 phase=$2 status
	shift 2
	emit_event "$op" phase_started "$(json_object "phaseId=$phase")"
	log "$op" "phase $phase started"
	set +e
	(
		set -e
		"$@"
	) >>"$(operation_dir "$op")/engine.log" 2>&1
	status=$?
	set -e
	if [ "$status" -eq 0 ]; then
		log "$op" "phase $phase completed"
		emit_event "$op" phase_completed "$(json_object "phaseId=$phase")"
	else
		log "$op" "phase $phase failed with exit code $status"
		emit_event "$op" phase_failed "$(json_object "phaseId=$phase" "exitCode:=$status")"
	fi
	return "$status"
}

# fail_operation <op> <code> <message>: emits operation_failed {code, message} and exits 1.
fail_operation() {
	log "$1" "failed: $2: $3"
	emit_event "$1" operation_failed "$(json_object "code=$2" "message=$3")"
	exit 1
}

# run_operation <op> <function> [args...]: the frame of a background operation. Emits
# operation_started {verb}, runs the function in a subshell with errexit (it calls run_phase for
# its phases), then emits operation_succeeded, or operation_failed {code: "phase_failed" or
# "engine_error", message} unless the function already ended the operation; exits 0 or 1.
run_operation() {
	local op=$1 status state
	shift
	emit_event "$op" operation_started "$(json_object "verb=$VERB")"
	log "$op" "operation $VERB started"
	set +e
	(
		set -e
		"$@"
	)
	status=$?
	set -e
	state=$(jq -r '.state' "$(operation_dir "$op")/state.json")
	case $state in
		succeeded | failed | cancelled) ;;
		*)
			if [ "$status" -eq 0 ]; then
				log "$op" "operation $VERB succeeded"
				emit_event "$op" operation_succeeded
			elif [ "$(tail -n 1 "$(operation_dir "$op")/events.jsonl" | jq -r '.type')" = phase_failed ]; then
				fail_operation "$op" phase_failed "A phase of $VERB failed; see the engine log."
			else
				fail_operation "$op" engine_error "$VERB ended with exit code $status; see the engine log."
			fi
			;;
	esac
	[ "$status" -eq 0 ] || exit 1
}

# action_file <op> <action-id>: the action's description file (not created).
action_file() {
	printf '%s/actions/%s.json' "$(operation_dir "$1")" "$2"
}

# raise_action <op> <action-id> <kind> [details-json]: records a question for the user in
# actions/<action-id>.json {actionId, kind, details, raisedAt} and emits action_required
# {actionId, kind}; the program reads it with operation-action-read.
raise_action() {
	local op=$1 action=$2 kind=$3 details=${4:-"{}"} file
	file=$(action_file "$op" "$action")
	install -d -m 700 "$(dirname "$file")"
	rm -f -- "${file%.json}.decision"
	json_object "actionId=$action" "kind=$kind" "details:=$details" "raisedAt=$(now)" >"$file.tmp"
	mv -f "$file.tmp" "$file"
	log "$op" "action $action ($kind) raised"
	emit_event "$op" action_required "$(json_object "actionId=$action" "kind=$kind")"
}

# wait_for_action <op> <action-id> [timeout-seconds, default 3600]: waits for the decision that
# operation-action-response writes, emits action_resolved {actionId, decision} and prints the
# decision; returns 1 when the time runs out.
wait_for_action() {
	local op=$1 action=$2 timeout=${3:-3600} decision_file decision waited=0
	decision_file=$(action_file "$op" "$action")
	decision_file=${decision_file%.json}.decision
	until [ -f "$decision_file" ]; do
		[ "$waited" -lt "$timeout" ] || return 1
		sleep 1
		waited=$((waited + 1))
	done
	decision=$(cat "$decision_file")
	log "$op" "action $action answered: $decision"
	emit_event "$op" action_resolved "$(json_object "actionId=$action" "decision=$decision")"
	printf '%s\n' "$decision"
}

# =================================================================================== preflight

# The base figures of ServerResourceCalculator (Core): minimum and recommended.
readonly MINIMUM_MEMORY_MIB=2048 RECOMMENDED_MEMORY_MIB=4096
readonly MINIMUM_DISK_MIB=10240 RECOMMENDED_DISK_MIB=20480

# valid_domain <name>: a DNS name with at least two labels of letters, digits and inner hyphens.
valid_domain() {
	local label labels
	[ ${#1} -le 253 ] && [[ $1 == *.* ]] || return 1
	IFS=. read -r -a labels <<<"$1"
	[ "${#labels[@]}" -ge 2 ] && [[ $1 != *. ]] || return 1
	for label in "${labels[@]}"; do
		[[ $label =~ ^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$ ]] || return 1
	done
	[[ ! ${labels[-1]} =~ ^[0-9]+$ ]]
}

# machine preflight --operation-id <op> --domain <d> --target-host <h>: checks this machine and
# prints a preflight_check {id, status: success|warning|error, detail} per check, then
# preflight_completed {logicalCpu, memoryTotalMib, diskAvailableMib, diskTotalMib}.
verb_preflight() {
	local op domain target name os_id os_version memory cpu disk_total disk_available port users
	op=$(id_opt operation-id)
	domain=$(opt domain)
	target=$(opt target-host)
	ECHO_EVENTS=true
	log "$op" "preflight for $domain on $target"
	preflight_check() {
		log "$op" "check $1: $2: $3"
		emit_event "$op" preflight_check "$(json_object "id=$1" "status=$2" "detail=$3")"
	}

	if [ -r /etc/os-release ]; then
		name=$(. /etc/os-release && printf '%s' "${PRETTY_NAME:-${NAME:-unknown}}")
		os_id=$(. /etc/os-release && printf '%s' "${ID:-}")
		os_version=$(. /etc/os-release && printf '%s' "${VERSION_ID:-}")
		case "$os_id $os_version" in
			"debian 12" | "debian 13" | "ubuntu 22.04" | "ubuntu 24.04") preflight_check operating_system success "$name" ;;
			*) preflight_check operating_system warning "$name is not a tested system (Debian 12/13, Ubuntu 22.04/24.04)" ;;
		esac
	else
		preflight_check operating_system error "/etc/os-release is missing"
	fi

	if [ "$(id -u)" -eq 0 ]; then
		preflight_check root success "running as root"
	else
		preflight_check root error "running as $(id -un), not root"
	fi

	memory=$(($(awk '/^MemTotal:/ { print $2 }' /proc/meminfo) / 1024))
	if [ "$memory" -lt "$MINIMUM_MEMORY_MIB" ]; then
		preflight_check memory error "$memory MiB memory; $MINIMUM_MEMORY_MIB MiB are needed"
	elif [ "$memory" -lt "$RECOMMENDED_MEMORY_MIB" ]; then
		preflight_check memory warning "$memory MiB memory; $RECOMMENDED_MEMORY_MIB MiB are recommended"
	else
		preflight_check memory success "$memory MiB memory"
	fi

	read -r disk_total disk_available < <(df -Pm / | awk 'NR == 2 { print $2, $4 }')
	if [ "$disk_available" -lt "$MINIMUM_DISK_MIB" ]; then
		preflight_check disk error "$disk_available of $disk_total MiB free on /; $MINIMUM_DISK_MIB MiB are needed"
	elif [ "$disk_available" -lt "$RECOMMENDED_DISK_MIB" ]; then
		preflight_check disk warning "$disk_available of $disk_total MiB free on /; $RECOMMENDED_DISK_MIB MiB are recommended"
	else
		preflight_check disk success "$disk_available of $disk_total MiB free on /"
	fi

	for port in 80 443; do
		users=$(ss -Hltnp "sport = :$port" | grep -o '(("[^"]*"' | cut -d '"' -f 2 | sort -u | paste -sd ',' || true)
		if [ -z "$(ss -Hltn "sport = :$port")" ]; then
			preflight_check "port_$port" success "port $port is free"
		else
			preflight_check "port_$port" error "port $port is in use${users:+ by $users}"
		fi
	done

	if valid_domain "$domain"; then
		preflight_check domain success "$domain"
	else
		preflight_check domain error "'$domain' is no valid domain name"
	fi

	cpu=$(nproc)
	emit_event "$op" preflight_completed "$(json_object "logicalCpu:=$cpu" "memoryTotalMib:=$memory" \
		"diskAvailableMib:=$disk_available" "diskTotalMib:=$disk_total")"
}

# ================================================================= operation observation, cancel

# machine observe --operation-id <op> --after-sequence <n>: prints the operation's events with a
# sequence above n. An operation that has not written its first event yet prints nothing.
verb_observe() {
	local op after dir
	op=$(id_opt operation-id)
	after=$(opt after-sequence 0)
	[[ $after =~ ^[0-9]+$ ]] || die "invalid --after-sequence"
	dir=$(operation_dir "$op")
	[ -s "$dir/events.jsonl" ] || return 0
	flock -s "$dir/.lock" jq -c --argjson after "$after" 'select(.sequence > $after)' "$dir/events.jsonl"
}

# machine cancel --operation-id <op>: runs after the operation's unit was stopped and records
# operation_cancelled (state cancelled).
verb_cancel() {
	local op
	op=$(id_opt operation-id)
	log "$op" "operation cancelled"
	emit_event "$op" operation_cancelled
}

# ============================================================================ operation actions

# machine operation-action-read --operation-id <op> --action-id <a>: prints one event line
# `operation_action` whose data is the action file plus "decision" (null while unanswered). The
# line carries the operation's last sequence and is not recorded. Exit 3: no such action.
verb_operation_action_read() {
	local op action file decision=null sequence
	op=$(id_opt operation-id)
	action=$(id_opt action-id)
	file=$(action_file "$op" "$action")
	[ -f "$file" ] || { echo "selrevia-engine: no action $action in operation $op" >&2; exit 3; }
	[ -f "${file%.json}.decision" ] && decision=$(jq -Rs 'rtrimstr("\n")' "${file%.json}.decision")
	sequence=$(last_sequence "$op")
	jq -c --arg op "$op" --argjson sequence "$((sequence > 0 ? sequence : 1))" --arg at "$(now)" \
		--argjson decision "$decision" --argjson version "$PROTOCOL_VERSION" \
		'{protocolVersion: $version, operationId: $op, sequence: $sequence, type: "operation_action", occurredAt: $at, data: (. + {decision: $decision})}' \
		"$file"
}

# machine operation-action-response --operation-id <op> --action-id <a> --decision <d>: writes the
# decision file that the waiting operation reads (wait_for_action). Exit 3: no such action.
verb_operation_action_response() {
	local op action decision file
	op=$(id_opt operation-id)
	action=$(id_opt action-id)
	decision=$(opt decision)
	[ -n "$decision" ] || die "empty --decision"
	file=$(action_file "$op" "$action")
	[ -f "$file" ] || { echo "selrevia-engine: no action $action in operation $op" >&2; exit 3; }
	printf '%s\n' "$decision" >"${file%.json}.decision.tmp"
	mv -f "${file%.json}.decision.tmp" "${file%.json}.decision"
	log "$op" "action $action response written"
}

# ==================================================================================== dispatch

main() {
	[ "${1:-}" = machine ] && [ $# -ge 2 ] || die "usage: selrevia-engine.sh machine <verb> [--option value]..."
	VERB=$2
	shift 2
	parse_options "$@"
	case $VERB in
		preflight) verb_preflight ;;
		observe) verb_observe ;;
		cancel) verb_cancel ;;
		operation-action-read) verb_operation_action_read ;;
		operation-action-response) verb_operation_action_response ;;
		*) die "unknown verb: $VERB" ;;
	esac
}

main "$@"
