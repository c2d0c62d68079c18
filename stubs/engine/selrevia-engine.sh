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
		# Lines are written by jq -c below, so "sequence":<n> is read without starting jq.
		[ -s "$dir/events.jsonl" ] && [[ $(tail -n 1 "$dir/events.jsonl") =~ \"sequence\":([0-9]+) ]] && last=${BASH_REMATCH[1]}
		sequence=$((last + 1))
		at=$(now)
		line=$(jq -nc --arg op "$op" --argjson sequence "$sequence" --arg type "$type" --arg at "$at" \
			--argjson data "$data" --argjson version "$PROTOCOL_VERSION" \
			'if ($data | type) == "object" then {protocolVersion: $version, operationId: $op, sequence: $sequence,
			type: $type, occurredAt: $at, data: $data} else error end' 2>/dev/null) || die "the data of $type is no JSON object"
		printf '%s\n' "$line" >>"$dir/events.jsonl"
		printf '{"operationId":"%s","state":"%s","lastSequence":%s,"updatedAt":"%s"}\n' "$op" "$state" "$sequence" "$at" \
			>"$dir/state.json.tmp"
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

# ============================================================ installation, discovery, updates

readonly STACK_DIR=/opt/selrevia RESTORE_POINTS_DIR=/var/lib/selrevia/restore-points
# The image of each component: the references of Core's module definitions (core modules,
# Valkey, Playwright, Qdrant, Docling, Gotenberg, monitoring). A component's version is its image
# tag; with no registry here, its digest is the SHA-256 of the reference.
readonly COMPONENT_IMAGES='{"postgresql":"postgres:17-alpine","n8n":"docker.n8n.io/n8nio/n8n:stable",
"n8n-runner":"n8nio/runners:2","caddy":"caddy:2-alpine","valkey":"valkey/valkey:8-alpine",
"playwright":"mcr.microsoft.com/playwright/mcp:latest","qdrant":"qdrant/qdrant:latest",
"docling":"quay.io/docling-project/docling-serve-cpu:latest","gotenberg":"gotenberg/gotenberg:8",
"prometheus":"prom/prometheus:latest","node-exporter":"prom/node-exporter:latest",
"cadvisor":"ghcr.io/google/cadvisor:v0.60.5","postgres-exporter":"quay.io/prometheuscommunity/postgres-exporter:v0.20.1",
"redis-exporter":"oliver006/redis_exporter:v1.84.0","monitoring-summary":"python:3.13.11-alpine3.23"}'
# jq: the enabled optional modules of an installation configuration, each with its moduleId.
readonly JQ_MODULES='def enabled_modules: [.valkey // empty | select(.enabled) | {moduleId: "valkey"} + .]
	+ [.playwright, .monitoring, .qdrant, .docling, .gotenberg | select(.enabled? == true)];'

# catalog: every catalog component as {componentId: {componentId, image, version, digest}}.
catalog() {
	jq -r 'to_entries[] | "\(.key) \(.value)"' <<<"$COMPONENT_IMAGES" | while read -r id image; do
		printf '%s %s sha256:%s\n' "$id" "$image" "$(printf '%s' "$image" | sha256sum | cut -d ' ' -f 1)"
	done | jq -Rnc '[inputs | split(" ") | {componentId: .[0], image: .[1], version: (.[1] | split(":")[-1]), digest: .[2]}]
		| INDEX(.componentId)'
}

# stack_components <config-file>: the catalog records of the components the configuration runs.
stack_components() {
	jq -c --argjson catalog "$(catalog)" "$JQ_MODULES"'[.installation.components[], (.installation.components
		| if index("n8n") then "n8n-runner" else empty end), (enabled_modules[].moduleId | select(. != "server-monitoring")),
		(if .monitoring.enabled? then "prometheus", "node-exporter", "cadvisor", "postgres-exporter", "monitoring-summary",
		(if .valkey.enabled then "redis-exporter" else empty end) else empty end)] | map($catalog[.] // error("unknown component \(.)"))' "$1"
}

# require_manifest: exit 3 when no installation was saved on this server.
require_manifest() {
	[ -f "$STACK_DIR/manifest.json" ] || { echo "selrevia-engine: no installation in $STACK_DIR" >&2; exit 3; }
}

# ensure_access_protection <ssh-port>: the firewall rules of the stack (SSH, HTTP and HTTPS in,
# the rest dropped) as an nftables file; this machine's own firewall is left alone.
ensure_access_protection() {
	install -d -m 700 "$STACK_DIR"
	printf 'table inet selrevia {\n\tchain input {\n\t\ttype filter hook input priority 0; policy drop;\n\t\tct state established,related accept\n\t\tiif lo accept\n\t\ttcp dport { %s, 80, 443 } accept\n\t}\n}\n' \
		"$1" >"$STACK_DIR/access-protection.nft"
}

# render_stack <components-json>: the stack description stack.yaml (not compose.yaml: nothing
# here runs docker compose) and images.lock (component, image and digest a line).
render_stack() {
	jq -r '"# Selrevia stack, written by the engine stand-in: described, not run", "services:",
		(.[] | "  \(.componentId):\n    image: \(.image)\n    env_file: .env")' <<<"$1" >"$STACK_DIR/stack.yaml"
	jq -r '.[] | "\(.componentId) \(.image) \(.digest)"' <<<"$1" >"$STACK_DIR/images.lock"
}

# configure_stack <config> <secrets-file|""> <components-json>: .env, the stack description and
# each enabled module's settings (modules/<id>.json) and secrets (modules/<id>.secrets.json).
configure_stack() {
	jq -r '.installation | "DOMAIN=\(.domain)", "BASE_DOMAIN=\(.baseDomain)", "GENERIC_TIMEZONE=\(.timezone)",
		"CERTIFICATE_MODE=\(if .publiclyTrustedCertificate then "production" else "staging" end)"' "$1" >"$STACK_DIR/.env"
	render_stack "$3"
	compose_modules "$1" "$2"
}

# pull_images <op> <phase-id> <components-json>: emits image_progress {phaseId, componentId,
# status, completed, total}: downloading before each image, ready after the last (the pull itself
# needs a registry).
pull_images() {
	local total index=0 id
	total=$(jq length <<<"$3")
	for id in $(jq -r '.[].componentId' <<<"$3"); do
		emit_event "$1" image_progress "$(json_object "phaseId=$2" "componentId=$id" status=downloading "completed:=$index" "total:=$total")"
		sleep 0.05
		index=$((index + 1))
	done
	emit_event "$1" image_progress "$(json_object "phaseId=$2" "componentId=$id" status=ready "completed:=$index" "total:=$total")"
}

# verify_stack <components-json>: .env is there and stack.yaml and images.lock name exactly these images.
verify_stack() {
	local line
	[ -s "$STACK_DIR/.env" ] || { echo ".env is missing"; return 1; }
	jq -r '.[] | "\(.componentId) \(.image) \(.digest)"' <<<"$1" | cmp - "$STACK_DIR/images.lock" || return 1
	jq -r '.[] | "    image: \(.image)"' <<<"$1" | while IFS= read -r line; do
		grep -qxF -- "$line" "$STACK_DIR/stack.yaml" || { echo "stack.yaml lacks $line"; exit 1; }
	done
}

# save_manifest <op> <config> <components-json>: manifest.json (installation id, domain,
# components, modules, backup, a copy of the configuration) and .operation-id.
save_manifest() {
	local at
	at=$(now)
	jq --arg op "$1" --arg at "$at" --argjson components "$3" "$JQ_MODULES"'{schemaVersion: 1, installationId: .profileId,
		operationId: $op, domain: .installation.domain, installedAt: $at, updatedAt: $at, components: $components,
		modules: [enabled_modules[].moduleId], backup: {enabled: (.backup.enabled // false)}, configuration: .}' "$2" \
		>"$STACK_DIR/manifest.json.tmp"
	mv -f "$STACK_DIR/manifest.json.tmp" "$STACK_DIR/manifest.json"
	printf '%s\n' "$1" >"$STACK_DIR/.operation-id"
}

# configure_backup <config> <secrets-file|"">: repository, schedule and retention
# (backup/repository.json) and the repository credentials (backup/credentials.env).
configure_backup() {
	[ -n "$2" ] || { echo "the backup secrets are missing"; return 1; }
	jq '.backup' "$1" >"$STACK_DIR/backup/repository.json"
	jq -r '"RESTIC_PASSWORD=\(.repositoryPassword)", "AWS_ACCESS_KEY_ID=\(.accessKeyId // "")",
		"AWS_SECRET_ACCESS_KEY=\(.secretAccessKey // "")", "SFTP_PASSWORD=\(.sftpPassword // "")"' "$2" >"$STACK_DIR/backup/credentials.env"
}

# initial_backup <op>: the engine's backup verb when it has one, else a note that the first
# backup is pending.
initial_backup() {
	if declare -F verb_backup_run >/dev/null; then
		verb_backup_run "$1"
	else
		now >"$STACK_DIR/backup/initial-backup.pending"
	fi
}

# update_system: records the system, its kernel and package count (nothing is upgraded here).
record_system() {
	(. /etc/os-release && printf 'SYSTEM=%s\nKERNEL=%s\nPACKAGES=%s\n' "$PRETTY_NAME" "$(uname -r)" \
		"$(dpkg-query -f '.\n' -W | wc -l)") >"$STACK_DIR/system.env"
}

install_stack() {
	local op=$1 config=$2 secrets=$3 components
	jq -e --arg op "$op" '(.schemaVersion | IN(range(2; 15))) and .operationId == $op and .target.user == "root"
		and (.installation.domain | type == "string" and length > 0)' "$config" >/dev/null 2>&1 \
		|| fail_operation "$op" invalid_configuration "The installation configuration is invalid."
	components=$(stack_components "$config")
	run_phase "$op" prepare_workspace install -d -m 700 "$STACK_DIR" "$STACK_DIR/modules" "$STACK_DIR/data" "$STACK_DIR/backup"
	run_phase "$op" update_system record_system
	run_phase "$op" access_protection ensure_access_protection "$(jq -r '.target.sshPort' "$config")"
	run_phase "$op" install_docker command -v docker
	run_phase "$op" configure_stack configure_stack "$config" "$secrets" "$components"
	run_phase "$op" pull_images pull_images "$op" pull_images "$components"
	run_phase "$op" start_postgresql install -d -m 700 "$STACK_DIR/data/postgresql"
	run_phase "$op" start_application install -d -m 700 "$STACK_DIR/data/n8n" "$STACK_DIR/data/caddy"
	run_phase "$op" verify_stack verify_stack "$components"
	run_phase "$op" save_manifest save_manifest "$op" "$config" "$components"
	if [ "$(jq '.backup.enabled // false' "$config")" = true ]; then
		run_phase "$op" configure_backup configure_backup "$config" "$secrets"
		run_phase "$op" initial_backup initial_backup "$op"
	else
		rm -f -- "$STACK_DIR/backup/repository.json" "$STACK_DIR/backup/credentials.env"
	fi
	[ -z "$secrets" ] || rm -f -- "$secrets"
}

# machine install --operation-id <op> --config <file> [--secrets <file>]: checks the
# configuration (schema 2-14, this operation's id, a domain, user root), then runs the phases
# prepare_workspace ... save_manifest (and configure_backup, initial_backup with backup enabled).
# The stack is written under /opt/selrevia; no containers run on this machine.
verb_install() {
	local op config secrets
	op=$(id_opt operation-id)
	config=$(opt config)
	secrets=$(opt secrets "")
	run_operation "$op" install_stack "$op" "$config" "$secrets"
}

# machine access-protection-ensure --operation-id <op>: rewrites the installed stack's access
# protection (phase access_protection).
verb_access_protection_ensure() {
	local op
	op=$(id_opt operation-id)
	require_manifest
	run_operation "$op" run_phase "$op" access_protection ensure_access_protection \
		"$(jq -r '.configuration.target.sshPort' "$STACK_DIR/manifest.json")"
}

# machine diagnose --operation-id <op> --domain <d>: checks the installed stack and prints
# diagnostic_check {id, status: success|warning|error, detail} per check, then
# diagnostic_completed {report} (a "status id: detail" line per check).
verb_diagnose() {
	local op domain manifest=$STACK_DIR/manifest.json report= id running
	op=$(id_opt operation-id)
	domain=$(opt domain)
	ECHO_EVENTS=true
	check() {
		report+="$2 $1: $3"$'\n'
		emit_event "$op" diagnostic_check "$(json_object "id=$1" "status=$2" "detail=$3")"
	}
	if [ ! -f "$manifest" ]; then
		check manifest error "no installation in $STACK_DIR"
	elif [ "$(jq -r .domain "$manifest")" != "$domain" ]; then
		check manifest error "the installation here serves $(jq -r .domain "$manifest"), not $domain"
	else
		check manifest success "installation $(jq -r .installationId "$manifest") of $domain"
		for id in .env stack.yaml images.lock access-protection.nft; do
			if [ -s "$STACK_DIR/$id" ]; then check "file:$id" success "present"; else check "file:$id" error "missing"; fi
		done
		if (verify_stack "$(jq -c .components "$manifest")") >/dev/null 2>&1; then
			check images success "$(jq '.components | length' "$manifest") images pinned as recorded"
		else
			check images error "stack.yaml or images.lock differ from the manifest"
		fi
		for id in $(jq -r '.modules[]' "$manifest"); do
			if [ -s "$STACK_DIR/modules/$id.json" ]; then check "module:$id" success "settings present"; else check "module:$id" error "settings missing"; fi
		done
		running=$( (docker ps -q 2>/dev/null || true) | wc -l)
		if [ "$running" -gt 0 ]; then check containers success "$running containers running"; else check containers warning "no containers running"; fi
		if [ -f "$STACK_DIR/backup/initial-backup.pending" ]; then check backup warning "the initial backup is pending"; fi
	fi
	emit_event "$op" diagnostic_completed "$(json_object "report=$report")"
}

# machine discover --operation-id <op>: prints discovery_result {configuration} for the
# installation whose manifest is on this server, then discovery_completed {count}.
verb_discover() {
	local op count=0
	op=$(id_opt operation-id)
	ECHO_EVENTS=true
	if [ -f "$STACK_DIR/manifest.json" ]; then
		emit_event "$op" discovery_result "$(jq -c '{configuration}' "$STACK_DIR/manifest.json")"
		count=1
	fi
	emit_event "$op" discovery_completed "$(json_object "count:=$count")"
}

# machine update-inspect --operation-id <op> --config <file>: prints update_component
# {componentId, availability: available|upToDate|unknown, currentVersion, targetVersion,
# currentImage, targetImage, currentDigest, targetDigest, detail} per installed component (target:
# this engine's catalog), saves the manifest as restore point <op>
# (/var/lib/selrevia/restore-points/<op>/manifest.json) and prints update_inspection_completed
# {restorePoint: {snapshotId, createdAt}}. Exit 3: no installation.
verb_update_inspect() {
	local op data
	op=$(id_opt operation-id)
	opt config >/dev/null
	require_manifest
	ECHO_EVENTS=true
	jq -c --argjson catalog "$(catalog)" '.components[] | ($catalog[.componentId] // .) as $t | {componentId,
		availability: (if $catalog[.componentId] == null then "unknown" elif $t.image == .image then "upToDate" else "available" end),
		currentVersion: .version, targetVersion: $t.version, currentImage: .image, targetImage: $t.image,
		currentDigest: .digest, targetDigest: $t.digest, detail: (if $catalog[.componentId] == null then "not in the engine catalog"
		elif $t.image == .image then "up to date" else "\(.version) -> \($t.version)" end)}' "$STACK_DIR/manifest.json" |
		while IFS= read -r data; do emit_event "$op" update_component "$data"; done
	install -d -m 700 "$RESTORE_POINTS_DIR/$op"
	cp -- "$STACK_DIR/manifest.json" "$RESTORE_POINTS_DIR/$op/manifest.json"
	emit_event "$op" update_inspection_completed \
		"$(json_object "restorePoint:=$(json_object "snapshotId=$op" "createdAt=$(now)")")"
}

update_stack() {
	local op=$1 selected components
	[ -f "$STACK_DIR/manifest.json" ] || fail_operation "$op" no_installation "No installation on this server."
	selected=$(jq -c --argjson catalog "$(catalog)" --slurpfile manifest "$STACK_DIR/manifest.json" \
		'[.componentIds[] as $id | $manifest[0].components[] | select(.componentId == $id) | $catalog[$id] // empty]' "$2")
	[ "$(jq length <<<"$selected")" -gt 0 ] && [ "$(jq length <<<"$selected")" -eq "$(jq '.componentIds | length' "$2")" ] \
		|| fail_operation "$op" invalid_selection "The selected components cannot be updated."
	components=$(jq -c --argjson selected "$selected" \
		'.components | map(.componentId as $id | first($selected[] | select(.componentId == $id)) // .)' "$STACK_DIR/manifest.json")
	run_phase "$op" download_updates pull_images "$op" download_updates "$selected"
	run_phase "$op" save_manifest save_components "$components"
	run_phase "$op" verify_stack verify_stack "$components"
}

# save_components <components-json>: the stack and the manifest with these components.
save_components() {
	render_stack "$1"
	jq --argjson components "$1" --arg at "$(now)" '.components = $components | .updatedAt = $at' \
		"$STACK_DIR/manifest.json" >"$STACK_DIR/manifest.json.tmp"
	mv -f "$STACK_DIR/manifest.json.tmp" "$STACK_DIR/manifest.json"
}

# machine update --operation-id <op> --config <file>: updates the components the config's
# componentIds name to the catalog images: download_updates (image_progress), save_manifest
# (manifest, stack.yaml, images.lock), verify_stack.
verb_update() {
	local op config
	op=$(id_opt operation-id)
	config=$(opt config)
	run_operation "$op" update_stack "$op" "$config"
}

rollback_stack() {
	local point=$RESTORE_POINTS_DIR/$2/manifest.json
	[ -f "$point" ] || fail_operation "$1" no_restore_point "Restore point $2 does not exist."
	run_phase "$1" restore_stack save_components "$(jq -c .components "$point")"
	run_phase "$1" verify_stack verify_stack "$(jq -c .components "$point")"
}

# machine update-rollback --operation-id <op> --snapshot-id <id>: puts the components of restore
# point <id> back (restore_stack: manifest, stack.yaml, images.lock), then verify_stack.
verb_update_rollback() {
	local op snapshot
	op=$(id_opt operation-id)
	snapshot=$(id_opt snapshot-id)
	run_operation "$op" rollback_stack "$op" "$snapshot"
}

# ========================================================================== backups and restore

# A backup repository holds encrypted snapshots of the installation folder $STACK_DIR:
#   <repository>/config           key check "selrevia-repository 1", encrypted with the password
#   <repository>/data/<id>        the snapshot: tar.gz of $STACK_DIR, encrypted
#   <repository>/snapshots/<id>   its metadata {id, time, hostname, sizeBytes, fileCount, tags}, encrypted
# <id> is the SHA-256 of data/<id> (64 hex digits, like a restic id); tags hold the backup comment.
# Encryption is `openssl enc -aes-256-cbc -pbkdf2` with the repository password; a password that
# does not open config is refused. An SFTP repository is the folder <path> on its SFTP server,
# reached with sftp in batch mode (the SFTP password through sshpass, else key login) once the
# server's key matches the accepted fingerprint; an S3 repository is the folder
# $S3_STANDIN_ROOT/<bucket> of this machine (there is no object store here). Secrets are JSON
# {accessKeyId, secretAccessKey, repositoryPassword, sftpPassword}. An installation backs up into
# the repository of $STACK_DIR/backup/repository.json with the secrets of backup/credentials.env.
readonly S3_STANDIN_ROOT=/var/lib/selrevia-s3 REPOSITORY_KEY_CHECK="selrevia-repository 1"
# Keys of SFTP servers without a pinned fingerprint that a user accepted during an operation.
readonly SFTP_KNOWN_HOSTS=/var/lib/selrevia/sftp-known-hosts

encrypt() { openssl enc -aes-256-cbc -pbkdf2 -salt -pass env:REPO_PASSWORD; }
decrypt() { openssl enc -d -aes-256-cbc -pbkdf2 -pass env:REPO_PASSWORD; }

# repo_connect <op> <config-file> <secrets-file>: reads the repository (the file itself, or its
# .repository or .backup.repository) and the secrets; the work folder W is the operation's
# repository/. Returns 1 without a usable repository or password.
repo_connect() {
	local repository secrets
	W=$(operation_dir "$1")/repository
	install -d -m 700 "$W"
	repository=$(jq -ce 'if .type then . else (.repository // .backup.repository) end' "$2") || return 1
	secrets=$(<"$3") || return 1
	REPO_PASSWORD=$(jq -r '.repositoryPassword // empty' <<<"$secrets") || return 1
	SSHPASS=$(jq -r '.sftpPassword // empty' <<<"$secrets") || return 1
	export REPO_PASSWORD SSHPASS
	REPO_TYPE=$(jq -r .type <<<"$repository")
	case $REPO_TYPE in
		s3) REPO_PATH=$S3_STANDIN_ROOT/$(jq -r .bucket <<<"$repository") ;;
		sftp) IFS=$'\t' read -r SFTP_HOST SFTP_PORT SFTP_USER REPO_PATH SFTP_ALGORITHM SFTP_FINGERPRINT < <(jq -r \
			'[.host, .port, .user, .path, .hostKeyAlgorithm // "ssh-ed25519", .acceptedHostFingerprint // ""] | @tsv' <<<"$repository") ;;
		*) echo "unsupported repository type $REPO_TYPE" >&2; return 1 ;;
	esac
	[ -n "$REPO_PASSWORD" ] || { echo "the repository password is missing" >&2; return 1; }
}

# installation_repository <op>: repo_connect for the installed stack's repository and secrets.
installation_repository() {
	[ -f "$STACK_DIR/backup/repository.json" ] && [ -f "$STACK_DIR/backup/credentials.env" ] \
		|| { echo "backups are not set up for this installation" >&2; return 1; }
	repo_connect "$1" "$STACK_DIR/backup/repository.json" <(jq -Rn '[inputs | capture("^(?<key>[A-Z_]+)=(?<value>.*)$")]
		| from_entries | {repositoryPassword: .RESTIC_PASSWORD, accessKeyId: .AWS_ACCESS_KEY_ID,
		secretAccessKey: .AWS_SECRET_ACCESS_KEY, sftpPassword: .SFTP_PASSWORD}' "$STACK_DIR/backup/credentials.env")
}

# sftp_trust <op> [ask]: writes $W/known_hosts with the SFTP server's key when its fingerprint is
# the repository's accepted one or, without one, a key accepted before ($SFTP_KNOWN_HOSTS). With
# "ask" an unknown key is put to the user (action sftp_host_key {host, port, algorithm,
# fingerprint}) and kept when accepted.
sftp_trust() {
	local key fingerprint
	key=$(ssh-keyscan -p "$SFTP_PORT" -t "$SFTP_ALGORITHM" "$SFTP_HOST" 2>/dev/null || true)
	key=${key%%$'\n'*}
	[ -n "$key" ] || { echo "the SFTP server $SFTP_HOST:$SFTP_PORT shows no $SFTP_ALGORITHM key" >&2; return 1; }
	fingerprint=$(ssh-keygen -lf - -E sha256 <<<"$key" | cut -d ' ' -f 2)
	if [ -n "$SFTP_FINGERPRINT" ]; then
		[ "$fingerprint" = "$SFTP_FINGERPRINT" ] \
			|| { echo "the SFTP server shows $fingerprint, not the accepted $SFTP_FINGERPRINT" >&2; return 1; }
	elif ! grep -qxF -- "$key" "$SFTP_KNOWN_HOSTS" 2>/dev/null; then
		[ "${2:-}" = ask ] || { echo "no accepted host key for the SFTP server $SFTP_HOST:$SFTP_PORT" >&2; return 1; }
		raise_action "$1" sftp-host-key sftp_host_key "$(json_object "host=$SFTP_HOST" "port:=$SFTP_PORT" \
			"algorithm=$SFTP_ALGORITHM" "fingerprint=$fingerprint")"
		[ "$(wait_for_action "$1" sftp-host-key)" = accept ] || { echo "the SFTP host key was rejected" >&2; return 1; }
		printf '%s\n' "$key" >>"$SFTP_KNOWN_HOSTS"
	fi
	printf '%s\n' "$key" >"$W/known_hosts"
}

# sftp_quote <path>: the path as one double-quoted sftp batch argument.
sftp_quote() {
	local value=${1//\\/\\\\}
	printf '"%s"' "${value//\"/\\\"}"
}

# repo_sftp <batch>: runs sftp batch commands on the repository's server (output on stderr).
repo_sftp() {
	${SSHPASS:+sshpass -e} sftp -oBatchMode="$([ -n "$SSHPASS" ] && echo no || echo yes)" -oStrictHostKeyChecking=yes \
		-oUserKnownHostsFile="$W/known_hosts" -oHostKeyAlgorithms="$SFTP_ALGORITHM" -P "$SFTP_PORT" -b - \
		"$SFTP_USER@$SFTP_HOST" <<<"$1" >&2
}

# repo_get <path> <local>: copies a file or folder of the repository to <local>, which must not exist.
repo_get() {
	if [ "$REPO_TYPE" = sftp ]; then
		repo_sftp "get -r $(sftp_quote "$REPO_PATH/$1") $(sftp_quote "$2")"
	else
		cp -r -- "$REPO_PATH/$1" "$2"
	fi
}

# repo_put <local-file> <path>: stores a file in the repository.
repo_put() {
	if [ "$REPO_TYPE" = sftp ]; then
		repo_sftp "put $(sftp_quote "$1") $(sftp_quote "$REPO_PATH/$2")"
	else
		install -m 600 -- "$1" "$REPO_PATH/$2"
	fi
}

# repo_rm <path>...: deletes files of the repository.
repo_rm() {
	local path batch=
	if [ "$REPO_TYPE" != sftp ]; then
		(cd "$REPO_PATH" && rm -- "$@")
		return
	fi
	for path; do
		batch+="rm $(sftp_quote "$REPO_PATH/$path")"$'\n'
	done
	repo_sftp "$batch"
}

# repo_init: creates the repository: its folders and the key check.
repo_init() {
	local dir= part parts batch=
	printf '%s\n' "$REPOSITORY_KEY_CHECK" | encrypt >"$W/config.new"
	if [ "$REPO_TYPE" = sftp ]; then
		IFS=/ read -ra parts <<<"$REPO_PATH"
		for part in "${parts[@]}"; do
			[ -z "$part" ] || { dir+=/$part; batch+="-mkdir $(sftp_quote "$dir")"$'\n'; }
		done
		repo_sftp "$batch-mkdir $(sftp_quote "$dir/data")"$'\n'"-mkdir $(sftp_quote "$dir/snapshots")"
	else
		install -d -m 700 "$REPO_PATH/data" "$REPO_PATH/snapshots"
	fi
	repo_put "$W/config.new" config
}

# repo_check <op> [ask]: the SFTP server's key (sftp_trust), then the repository opens with the
# password; returns 3 when there is no repository, 1 when the password does not open it.
repo_check() {
	if [ "$REPO_TYPE" = sftp ]; then sftp_trust "$1" "${2:-}" || return 1; fi
	rm -rf -- "$W/config"
	repo_get config "$W/config" || { echo "no repository at $REPO_PATH" >&2; return 3; }
	[ "$(decrypt <"$W/config" 2>/dev/null)" = "$REPOSITORY_KEY_CHECK" ] \
		|| { echo "the password does not open the repository at $REPO_PATH" >&2; return 1; }
}

# repo_snapshots: the metadata of every snapshot, one JSON object a line, newest first.
repo_snapshots() {
	local file
	rm -rf -- "$W/snapshots"
	repo_get snapshots "$W/snapshots"
	for file in "$W"/snapshots/*; do
		[ ! -f "$file" ] || decrypt <"$file"
	done | jq -cs 'sort_by(.time) | reverse | .[]'
}

# snapshot_fetch <id>: downloads data/<id> to $W/<id> and checks that its SHA-256 is the id.
snapshot_fetch() {
	rm -f -- "$W/$1"
	repo_get "data/$1" "$W/$1"
	[ "$(sha256sum "$W/$1" | cut -d ' ' -f 1)" = "$1" ] || { echo "snapshot $1 is damaged" >&2; return 1; }
}

# snapshot_tar <id> <tar-options...>: runs tar on the decrypted snapshot $W/<id>, in $STACK_DIR's parent.
snapshot_tar() {
	decrypt <"$W/$1" | tar -C "${STACK_DIR%/*}" -z -f - "${@:2}"
}

# snapshot_verify <id>: the snapshot (fetched unless it is there) decrypts to a readable archive.
snapshot_verify() {
	[ -f "$W/$1" ] || snapshot_fetch "$1"
	snapshot_tar "$1" -t >/dev/null
}

# backup_create <op> <comment>: a snapshot of $STACK_DIR in the repository; emits
# backup_completed {snapshotId}.
backup_create() {
	local id metadata
	tar -C "${STACK_DIR%/*}" -czf - "${STACK_DIR##*/}" | encrypt >"$W/archive"
	id=$(sha256sum "$W/archive" | cut -d ' ' -f 1)
	metadata=$(jq -nc --arg id "$id" --arg time "$(now)" --arg host "$(uname -n)" --arg comment "$2" \
		--argjson size "$(find "$STACK_DIR" -type f -printf '%s\n' | jq -s 'add // 0')" \
		--argjson files "$(find "$STACK_DIR" -type f | wc -l)" \
		'{id: $id, time: $time, hostname: $host, sizeBytes: $size, fileCount: $files, tags: [$comment | select(. != "")]}')
	encrypt <<<"$metadata" >"$W/metadata"
	repo_put "$W/archive" "data/$id"
	repo_put "$W/metadata" "snapshots/$id"
	rm -f -- "$W/archive" "$W/metadata"
	log "$1" "snapshot $id saved"
	emit_event "$1" backup_completed "$(json_object "snapshotId=$id")"
}

# verb_backup_run <op> [comment]: backs up the installation into its repository, creating the
# repository on first use; emits backup_completed {snapshotId}. The backup verb and the install
# verb's initial backup run it.
verb_backup_run() {
	local status=0
	installation_repository "$1"
	repo_check "$1" ask || status=$?
	[ "$status" -ne 3 ] || { repo_init; status=0; }
	[ "$status" -eq 0 ] || return 1
	backup_create "$1" "${2:-}"
	rm -f -- "$STACK_DIR/backup/initial-backup.pending"
	rm -rf -- "$W"
}

# machine backup --operation-id <op> [--include-qdrant-data]: a manual backup (phase
# create_backup) tagged with the comment of $CREDENTIALS_DIRECTORY/backup-comment; emits
# backup_completed {snapshotId}. The Qdrant data is part of $STACK_DIR and always included.
verb_backup() {
	local op comment=
	op=$(id_opt operation-id)
	[ ! -f "${CREDENTIALS_DIRECTORY:-}/backup-comment" ] || comment=$(<"$CREDENTIALS_DIRECTORY/backup-comment")
	run_operation "$op" run_phase "$op" create_backup verb_backup_run "$op" "$comment"
}

backup_manage() {
	local op=$1 id ids
	ids=$(opt_all snapshot-id)
	for id in $ids; do
		[[ $id =~ ^[0-9a-f]{64}$ ]] || fail_operation "$op" invalid_snapshot "$id is no snapshot id."
	done
	installation_repository "$op" 2>>"$(operation_dir "$op")/engine.log"
	run_phase "$op" check_repository repo_check "$op" ask
	case $VERB in
		backup-list) repo_snapshots | while IFS= read -r id; do emit_event "$op" backup_snapshot "$id"; done ;;
		backup-verify)
			[ -n "$ids" ] || ids=$(repo_snapshots | jq -r .id)
			for id in $ids; do
				run_phase "$op" verify_backup snapshot_verify "$id"
				emit_event "$op" backup_verified "$(json_object "snapshotId=$id")"
			done
			;;
		backup-delete)
			for id in $ids; do
				run_phase "$op" delete_backup repo_rm "data/$id" "snapshots/$id"
				emit_event "$op" backup_deleted "$(json_object "snapshotId=$id")"
			done
			;;
	esac
	rm -rf -- "$W"
}

# machine backup-list | backup-verify | backup-delete --operation-id <op> [--snapshot-id <id>]...:
# on the installation's repository (phase check_repository): backup-list emits backup_snapshot
# {id, time, hostname, sizeBytes, fileCount, tags} per snapshot, newest first; backup-verify checks
# the given snapshots, or all (phase verify_backup: the SHA-256 is the id, it decrypts to a
# readable archive) and emits backup_verified {snapshotId} for each; backup-delete deletes the
# given snapshots (phase delete_backup) and emits backup_deleted {snapshotId} for each.
verb_backup_manage() {
	local op
	op=$(id_opt operation-id)
	run_operation "$op" backup_manage "$op"
}

# repository_open <op> <config-file> <secrets-file>: repo_connect and repo_check for a
# synchronous verb (output to engine.log); when they fail, operation_failed {code: "repository"}.
repository_open() {
	log "$1" "opening the repository"
	repo_connect "$@" 2>>"$(operation_dir "$1")/engine.log" && repo_check "$1" >>"$(operation_dir "$1")/engine.log" 2>&1 \
		|| fail_operation "$1" repository "The repository is missing, out of reach or not opened by this password; see the engine log."
}

# machine repository-verify --operation-id <op> --config <repository.json> --secrets <file>:
# prints repository_verification_completed {snapshotCount} when the repository opens (an SFTP one
# only with its accepted host key), else operation_failed {code: "repository"} and exits 1.
verb_repository_verify() {
	local op config secrets
	op=$(id_opt operation-id)
	config=$(opt config)
	secrets=$(opt secrets)
	ECHO_EVENTS=true
	repository_open "$op" "$config" "$secrets"
	emit_event "$op" repository_verification_completed "$(json_object "snapshotCount:=$(repo_snapshots | jq -s length)")"
	rm -rf -- "$W"
}

# machine restore-inspect --operation-id <op> --config <restore-config> --secrets <file>: prints
# restore_snapshot {id, time, hostname, sizeBytes, fileCount, tags} per snapshot, newest first,
# then restore_inspection_completed; operation_failed {code: "repository"} as repository-verify,
# {code: "snapshot_missing"} when the configuration names a snapshot the repository lacks,
# {code: "target_not_clean"} when this server already holds an installation ($STACK_DIR/manifest.json).
verb_restore_inspect() {
	local op config secrets snapshots wanted line
	op=$(id_opt operation-id)
	config=$(opt config)
	secrets=$(opt secrets)
	ECHO_EVENTS=true
	[ ! -e "$STACK_DIR/manifest.json" ] || fail_operation "$op" target_not_clean "The target server already has an installation in $STACK_DIR."
	repository_open "$op" "$config" "$secrets"
	snapshots=$(repo_snapshots)
	wanted=$(jq -r '.snapshotId // empty' "$config")
	[ -z "$wanted" ] || jq -e --arg id "$wanted" 'select(.id == $id)' <<<"$snapshots" >/dev/null \
		|| fail_operation "$op" snapshot_missing "Snapshot $wanted is not in the repository."
	[ -z "$snapshots" ] || while IFS= read -r line; do emit_event "$op" restore_snapshot "$line"; done <<<"$snapshots"
	emit_event "$op" restore_inspection_completed
	rm -rf -- "$W"
}

# machine restore-prepare --operation-id <op> --config <restore-config> --secrets <file>: phases
# check_repository and download_snapshot (the configuration's snapshot, else the newest, into the
# operation's folder), then restore_prepared {snapshotId}; a failure emits operation_failed. It
# emits no other operation_* event: the restore that follows is the operation.
verb_restore_prepare() {
	local op config secrets status
	op=$(id_opt operation-id)
	config=$(opt config)
	secrets=$(opt secrets)
	log "$op" "restore preparation started"
	set +e
	(
		set -e
		repo_connect "$op" "$config" "$secrets"
		run_phase "$op" check_repository repo_check "$op"
		id=$(jq -r '.snapshotId // empty' "$config")
		[ -n "$id" ] || id=$(repo_snapshots | jq -rs '.[0].id // empty')
		[ -n "$id" ] || { echo "the repository has no snapshots"; exit 1; }
		run_phase "$op" download_snapshot snapshot_fetch "$id"
		printf '%s\n' "$id" >"$W/snapshot-id"
		emit_event "$op" restore_prepared "$(json_object "snapshotId=$id")"
	) 2>>"$(operation_dir "$op")/engine.log"
	status=$?
	set -e
	[ "$status" -eq 0 ] || fail_operation "$op" preparation_failed "The repository could not be prepared for the restore; see the engine log."
}

restore_snapshot() {
	local op=$1 id changed
	repo_connect "$op" "$(opt config)" "$(opt secrets)"
	id=$(<"$W/snapshot-id")
	run_phase "$op" verify_backup snapshot_verify "$id"
	if has_opt dry-run; then
		changed=$(snapshot_tar "$id" -d 2>&1 | sed -E 's/^tar: //; s/: .*//' | sort -u \
			| jq -Rsc --arg root "${STACK_DIR%/*}/" 'split("\n") | map(select(. != "") | $root + .)' || true)
		emit_event "$op" restore_plan "$(json_object "snapshotId=$id" "target=$STACK_DIR" "changedFiles:=$changed" \
			"fileCount:=$(snapshot_tar "$id" -t | jq -Rn '[inputs | select(endswith("/") | not)] | length')")"
	else
		run_phase "$op" restore_stack snapshot_tar "$id" -x
		run_phase "$op" verify_stack snapshot_tar "$id" -d
		if [ "$(jq '.backup.enabled // false' "$STACK_DIR/manifest.json")" = true ]; then
			run_phase "$op" initial_backup verb_backup_run "$op"
		fi
	fi
	rm -rf -- "$W"
}

# machine restore --operation-id <op> --config <restore-config> --secrets <file> [--dry-run]:
# restores the snapshot restore-prepare downloaded: verify_backup (checksum, decryption, archive),
# then with --dry-run only restore_plan {snapshotId, target, fileCount, changedFiles: the files a
# restore would change} and nothing is written; else restore_stack (unpacked over $STACK_DIR),
# verify_stack (the files equal the snapshot's) and, when the restored installation backs up,
# initial_backup.
verb_restore() {
	local op
	op=$(id_opt operation-id)
	run_operation "$op" restore_snapshot "$op"
}

# ============================================================================ monitoring query

readonly MONITORING_DIR=/var/lib/selrevia/monitoring
# The unit of each metric in "current", and the series with their thresholds.
readonly MONITORING_UNITS='{"server.cpu":"percent","server.memory":"percent","server.disk":"percent",
"server.network":"bytesPerSecond","server.uptime":"seconds","server.cpu.count":"count",
"server.memory.total":"bytes","server.disk.total":"bytes","server.disk.available":"bytes"}'
readonly MONITORING_SERIES='[["server.cpu",80],["server.memory",80],["server.disk",80],["server.network",null]]'

# cpu_counters: "busy idle" jiffies of all CPUs (/proc/stat).
cpu_counters() {
	awk '/^cpu / { print $2 + $3 + $4 + $7 + $8 + $9, $5 + $6 }' /proc/stat
}

# machine monitoring-query --operation-id <op> --period hour|day|week|month|year: takes a sample of
# this machine's figures (CPU over half a second, /proc/meminfo, df of /, /proc/net/dev,
# /proc/uptime, nproc), keeps it a year in /var/lib/selrevia/monitoring/samples.jsonl and prints
# monitoring_snapshot {measuredAt, period, intervalSeconds, current, series} as the top comment of
# MonitoringMetricsService.cs describes. No stack containers run here, so the n8n, PostgreSQL,
# Valkey and module metrics are left out.
verb_monitoring_query() {
	local op period interval span busy idle busy_after idle_after t sample data file=$MONITORING_DIR/samples.jsonl
	op=$(id_opt operation-id)
	period=$(opt period)
	case $period in
		hour) interval=60 span=3600 ;;
		day) interval=900 span=86400 ;;
		week) interval=3600 span=604800 ;;
		month) interval=21600 span=2592000 ;;
		year) interval=86400 span=31536000 ;;
		*) die "invalid --period" ;;
	esac
	ECHO_EVENTS=true
	read -r busy idle < <(cpu_counters)
	sleep 0.5
	read -r busy_after idle_after < <(cpu_counters)
	t=$(date +%s)
	sample=$(jq -nc --argjson t "$t" --argjson busy "$((busy_after - busy))" --argjson idle "$((idle_after - idle))" \
		--argjson memory "$(awk '/^Mem(Total|Available):/ { printf "%.0f\n", $2 * 1024 }' /proc/meminfo | jq -sc .)" \
		--argjson disk "$(df -PB1 / | awk 'NR == 2 { printf "[%s,%s,%s]", $2, $3, $4 }')" \
		--argjson net "$(awk 'NR > 2 { sub(/:/, " "); if ($1 != "lo") total += $2 + $10 } END { printf "%.0f", total }' /proc/net/dev)" \
		--argjson uptime "$(cut -d ' ' -f 1 /proc/uptime)" --argjson cpus "$(nproc)" \
		'{t: $t, netBytes: $net, "server.cpu": (if $busy + $idle > 0 then 100 * $busy / ($busy + $idle) else 0 end),
		"server.memory": (100 * ($memory[0] - $memory[1]) / $memory[0]), "server.disk": (100 * $disk[1] / ($disk[1] + $disk[2])),
		"server.uptime": $uptime, "server.cpu.count": $cpus, "server.memory.total": $memory[0],
		"server.disk.total": $disk[0], "server.disk.available": $disk[2]}')
	install -d -m 700 "$MONITORING_DIR"
	{
		flock 9
		touch "$file"
		# The network rate runs from the previous sample; samples older than a year are dropped.
		jq -nc --argjson s "$sample" '[inputs | select(.t > $s.t - 31536000)] | (last // {}) as $p
			| .[], $s + {"server.network": (if $p.netBytes != null and $s.t > $p.t and $s.netBytes >= $p.netBytes
				then ($s.netBytes - $p.netBytes) / ($s.t - $p.t) else null end)}' "$file" >"$file.tmp"
		mv -f "$file.tmp" "$file"
		data=$(jq -sc --arg period "$period" --argjson interval "$interval" --argjson span "$span" \
			--argjson units "$MONITORING_UNITS" --argjson series "$MONITORING_SERIES" '. as $all | $all[-1] as $now
			| [range(length) as $i | $all[$i] + {w: (if $i == 0 then $interval else [$all[$i].t - $all[$i - 1].t, $interval] | min end)}
				| select(.t > $now.t - $span)] as $recent
			| {measuredAt: ($now.t | todate), period: $period, intervalSeconds: $interval,
			current: [$units | to_entries[] | select($now[.key] != null) | {metricId: .key, unit: .value, value: $now[.key]}],
			series: [$series[] | .[0] as $id | .[1] as $threshold | {metricId: $id, unit: $units[$id], threshold: $threshold,
				intervals: [$recent[] | select(.[$id] != null)] | group_by(.t / $interval | floor) | map(
					((.[0].t / $interval | floor) * $interval) as $start | {startedAt: ($start | todate),
					endedAt: ($start + $interval | todate), average: (map(.[$id]) | add / length), maximum: (map(.[$id]) | max),
					observedSeconds: (map(.w) | add | round), thresholdExceededSeconds: (if $threshold == null then null
						else map(select(.[$id] > $threshold) | .w) | add // 0 | round end)})}]}' "$file")
	} 9>>"$MONITORING_DIR/.lock"
	emit_event "$op" monitoring_snapshot "$data"
}

# ================================================================================= composition

# jq: the optional module sections of a composition with their module ids (Valkey has its own).
readonly JQ_SECTIONS='def sections: [["playwright", "playwright"], ["monitoring", "server-monitoring"], ["qdrant", "qdrant"],
	["docling", "docling"], ["gotenberg", "gotenberg"]];'
# PlaywrightManagedContainerModule.Disabled (Core): the section of a configuration without one.
readonly PLAYWRIGHT_DISABLED='{"schemaVersion":1,"moduleId":"playwright","enabled":false,"resources":{"cpuLimitPercent":0,
"memoryMib":1024,"sharedMemoryMib":1024},"settings":[{"key":"shared-browser-context","value":"false","isSecret":false}],
"environmentVariables":[],"suspended":false}'

# machine composition-inspect --operation-id <op>: prints composition_state with the installed
# stack's settings (manifest.json) and the health of each part, then
# composition_inspection_completed. A module is healthy when its settings file
# (modules/<id>.json) is written, incomplete when it is not; core components are healthy when the
# stack holds them; the Valkey worker limit follows Core's ServerResourceCalculator from nproc and
# MemTotal. Exit 3: no installation.
verb_composition_inspect() {
	local op present secrets data
	op=$(id_opt operation-id)
	require_manifest
	ECHO_EVENTS=true
	present=$(find "$STACK_DIR/modules" -maxdepth 1 -name '*.json' ! -name '*.secrets.json' -printf '%f\n' | jq -Rsc 'split("\n") | map(select(. != "") | rtrimstr(".json"))')
	secrets=$(find "$STACK_DIR/modules" -maxdepth 1 -name '*.secrets.json' \
		-exec jq -c '{(input_filename | sub(".*/"; "") | rtrimstr(".secrets.json")): keys}' {} + | jq -sc 'add // {}')
	data=$(jq -c --argjson present "$present" --argjson secrets "$secrets" \
		--argjson cpus "$(nproc)" --argjson memory "$(awk '/^MemTotal:/ { print int($2 / 1024) }' /proc/meminfo)" \
		--argjson playwright "$PLAYWRIGHT_DISABLED" --arg protection "$([ -s "$STACK_DIR/access-protection.nft" ] && echo healthy || echo missing)" \
		--arg backup "$([ -f "$STACK_DIR/backup/repository.json" ] && echo healthy || echo incomplete)" "$JQ_SECTIONS"'
		def health($m; $id): if $m.enabled | not then "disabled" elif $m.suspended // false then "suspended"
			elif $present | index($id) then "healthy" else "incomplete" end;
		def memory($m): if $m.enabled? == true then $m.resources.memoryMib else 0 end;
		.configuration as $c | ($c.playwright // $playwright) as $pw | [.components[].componentId] as $stack
		| {installationId, domain, components: ($c.installation.components // []),
		backup: ($c.backup + {status: (if $c.backup.enabled then $backup else "disabled" end)}),
		valkey: (($c.valkey // {enabled: false, workerCount: 1, workerConcurrency: 5}) | . + {status: health(.; "valkey")}),
		maximumValkeyWorkerCount: ([8, $cpus - 1, (($memory - 2560 - (if $c.monitoring.enabled? then 512 else 0 end)
			- (if $pw.enabled then $pw.resources.memoryMib - 1024 else 0 end) - memory($c.qdrant) - memory($c.docling)
			- memory($c.gotenberg)) / 1024 | floor)] | min | [., 1] | max),
		playwright: $pw, playwrightStatus: health($pw; "playwright"),
		core: ({n8n: "n8n", postgresql: "postgresql", caddy: "caddy"} | map_values(if $stack | index(.) then "healthy" else "missing" end)),
		accessProtectionStatus: $protection, availableManagedContainerModuleSecretKeys: $secrets}
		+ ([sections[] | .[0] as $key | $c[$key] // empty | {($key): ., ($key + "Status"): health(.; .moduleId)}] | add // {})
		+ (if $c.caddy then {caddy: $c.caddy} else {} end)' "$STACK_DIR/manifest.json")
	emit_event "$op" composition_state "$data"
	emit_event "$op" composition_inspection_completed
}

# store_module_secrets <module-id> <values-json> [keep]: merges the values into
# modules/<id>.secrets.json (mode 600); with keep the values already stored win.
store_module_secrets() {
	local file=$STACK_DIR/modules/$1.secrets.json old='{}'
	[ -f "$file" ] && old=$(cat "$file")
	jq -n --argjson old "$old" --argjson new "$2" --arg keep "${3:-}" 'if $keep == "" then $old + $new else $new + $old end' >"$file.tmp"
	mv -f "$file.tmp" "$file"
}

# compose_modules <config> <secrets-file|"">: the enabled modules' settings (modules/<id>.json; the
# others' are removed), a generated Valkey password or Qdrant/Docling API key where none is stored,
# and the module secrets the payload brings.
compose_modules() {
	local module id key
	install -d -m 700 "$STACK_DIR/modules"
	find "$STACK_DIR/modules" -maxdepth 1 -name '*.json' ! -name '*.secrets.json' -delete
	jq -c "$JQ_MODULES"'enabled_modules[]' "$1" | while IFS= read -r module; do
		id=$(jq -r .moduleId <<<"$module")
		printf '%s\n' "$module" >"$STACK_DIR/modules/$id.json"
		case $id in valkey) key=password ;; qdrant | docling) key=api-key ;; *) continue ;; esac
		store_module_secrets "$id" "$(json_object "$key=$(head -c 24 /dev/urandom | base64 | tr '+/' '-_')")" keep
	done
	[ -z "$2" ] || jq -c '.managedContainerModules // {} | to_entries[]' "$2" | while IFS= read -r module; do
		id=$(jq -r .key <<<"$module")
		valid_id "$id" || exit 1
		store_module_secrets "$id" "$(jq -c .value.values <<<"$module")"
	done
}

# compose_backup <config> <secrets-file|"">: an enabled backup gets its settings and, when the
# payload brings them, its credentials (else the stored ones stay); a disabled one loses both.
compose_backup() {
	if [ "$(jq .backup.enabled "$1")" != true ]; then
		rm -f -- "$STACK_DIR/backup/repository.json" "$STACK_DIR/backup/credentials.env"
	elif [ -n "$2" ] && jq -e .repositoryPassword "$2" >/dev/null; then
		configure_backup "$1" "$2"
	else
		[ -f "$STACK_DIR/backup/credentials.env" ] || { echo "the backup secrets are missing"; return 1; }
		jq .backup "$1" >"$STACK_DIR/backup/repository.json"
	fi
}

# save_composition <config> <components-json>: the stack and the manifest with this configuration.
save_composition() {
	save_components "$2"
	jq --slurpfile c "$1" "$JQ_MODULES"'.configuration = $c[0] | .modules = [$c[0] | enabled_modules[].moduleId]
		| .backup.enabled = $c[0].backup.enabled' "$STACK_DIR/manifest.json" >"$STACK_DIR/manifest.json.tmp"
	mv -f "$STACK_DIR/manifest.json.tmp" "$STACK_DIR/manifest.json"
}

compose_stack() {
	local op=$1 config=$2 secrets=$3 merged components added
	[ -f "$STACK_DIR/manifest.json" ] || fail_operation "$op" no_installation "No installation on this server."
	jq -e --slurpfile m "$STACK_DIR/manifest.json" "$JQ_SECTIONS"'. as $c | .schemaVersion == 10
		and .installationId == $m[0].installationId and (.backup.enabled | type == "boolean")
		and (.backup.enabled == (.backup.repository != null)) and (.valkey.enabled | type == "boolean")
		and (.valkey.workerCount | IN(range(1; 9))) and (.valkey.workerConcurrency | IN(range(1; 51)))
		and all(sections[]; .[1] as $id | $c[.[0]] | .moduleId == $id and (.enabled | type == "boolean"))
		and (.caddy.interServerCommunication.enabled | type == "boolean")' "$config" >/dev/null 2>&1 \
		|| fail_operation "$op" invalid_configuration "The composition configuration is invalid."
	merged=$(operation_dir "$op")/configuration.json
	jq --slurpfile c "$config" '.configuration + ($c[0] | del(.schemaVersion, .installationId))' "$STACK_DIR/manifest.json" >"$merged"
	components=$(stack_components "$merged")
	added=$(jq -c --slurpfile m "$STACK_DIR/manifest.json" '[.[] | select(.componentId as $id | $m[0].components | all(.componentId != $id))]' <<<"$components")
	run_phase "$op" configure_stack compose_modules "$merged" "$secrets"
	run_phase "$op" pull_images pull_images "$op" pull_images "$added"
	run_phase "$op" configure_backup compose_backup "$merged" "$secrets"
	run_phase "$op" save_manifest save_composition "$merged" "$components"
	[ -z "$secrets" ] || rm -f -- "$secrets"
}

# machine composition-apply --operation-id <op> --config <file> [--secrets <file>]: checks the
# InstallationCompositionConfiguration (schema 10, this installation, valid sections), then runs
# configure_stack (module settings and secrets), pull_images (components the change adds),
# configure_backup and save_manifest (manifest, stack.yaml, images.lock).
verb_composition_apply() {
	local op config secrets
	op=$(id_opt operation-id)
	config=$(opt config)
	secrets=$(opt secrets "")
	run_operation "$op" compose_stack "$op" "$config" "$secrets"
}

# machine composition-secret-read --operation-id <op> --installation-id <id> --module-id <m>
# --secret-key <k>: prints SELREVIA_SECRET_V1:<base64 of the value> from modules/<m>.secrets.json.
# Exit 3: no such installation or secret.
verb_composition_secret_read() {
	local installation module key file
	id_opt operation-id >/dev/null
	installation=$(id_opt installation-id)
	module=$(id_opt module-id)
	key=$(opt secret-key)
	file=$STACK_DIR/modules/$module.secrets.json
	require_manifest
	if [ "$(jq -r .installationId "$STACK_DIR/manifest.json")" != "$installation" ] || [ ! -f "$file" ] \
		|| ! jq -e --arg key "$key" '.[$key] | type == "string"' "$file" >/dev/null; then
		echo "selrevia-engine: no secret $key of $module in installation $installation" >&2
		exit 3
	fi
	printf 'SELREVIA_SECRET_V1:%s\n' "$(jq -j --arg key "$key" '.[$key]' "$file" | base64 -w 0)"
}

# ============================================================================ availability hub

# The hub's folder: hub.json (hub, controller, generation), targets.json, channels.json,
# secrets.json, results.json (per target upCount, downCount, downEvents, lastStatus,
# lastCheckedAt, failureDetail) and notification-tests.jsonl. Uptime Kuma does not run here: the
# engine checks the targets itself with curl and reports the Kuma release the real hub runs.
readonly HUB_DIR=/var/lib/selrevia/availability KUMA_VERSION=2.3.2
# ready($secrets): the channel has what it sends with: its token or SMTP password, or it is an SMTP
# channel without login (no user name), which needs none.
readonly JQ_CHANNEL_READY='def ready($s): .id as $id | (.provider == "smtp" and (.smtp.username // "") == "")
	or any($s[]; .channelId == $id and (.telegramBotToken // .smtpPassword) != null);'
readonly JQ_HUB_CONFIG='.schemaVersion == 2 and .operationId == $op and all(.hubId, .controllerId; test("^[A-Za-z0-9_-]{1,128}$"))'

# machine availability-preflight --operation-id <op> --config <file>: checks that this machine can
# hold the hub (root, curl) and whether it holds one, then prints availability_preflight
# {protocolVersion, engineVersion, disposition: ready|blocked, observedAt, checks [{id, status:
# success|error, detail}], existingHubId}.
verb_availability_preflight() {
	local op config checks='[]' existing=null data
	op=$(id_opt operation-id)
	config=$(opt config)
	jq -e --arg op "$op" "$JQ_HUB_CONFIG" "$config" >/dev/null 2>&1 || die "invalid hub configuration"
	ECHO_EVENTS=true
	hub_check() {
		checks=$(jq -c --arg id "$1" --arg status "$2" --arg detail "$3" '. + [{id: $id, status: $status, detail: $detail}]' <<<"$checks")
	}
	if [ "$(id -u)" -eq 0 ]; then hub_check root success "running as root"; else hub_check root error "running as $(id -un), not root"; fi
	if command -v curl >/dev/null; then hub_check curl success "$(curl --version | head -n 1 | cut -d ' ' -f 1-2)"; else hub_check curl error "curl is missing"; fi
	if [ -f "$HUB_DIR/hub.json" ]; then
		existing=$(jq -c .hubId "$HUB_DIR/hub.json")
		hub_check hub success "hub $(jq -r .hubId "$HUB_DIR/hub.json") is set up here"
	else
		hub_check hub success "no hub is set up here"
	fi
	data=$(jq -nc --argjson checks "$checks" --argjson existing "$existing" --arg at "$(now)" \
		--arg engine "stand-in-$(sha256sum -- "${BASH_SOURCE[0]}" | cut -c 1-12)" '{protocolVersion: 1, engineVersion: $engine,
		disposition: (if any($checks[]; .status == "error") then "blocked" else "ready" end), observedAt: $at, checks: $checks,
		existingHubId: $existing}')
	emit_event "$op" availability_preflight "$data"
}

# machine availability-apply --operation-id <op> --config <file> --secrets <file>: sets the hub up
# or brings it to the configuration (AvailabilityHubConfiguration plus pausedTargetIds) and its
# secrets, records a TestNotification action in notification-tests.jsonl, checks every target that
# is not paused with curl (up: an HTTP status below 400; down: another status, no answer or a
# certificate error) and prints availability_result {hubId, controllerGeneration, kumaVersion,
# status: operational|warning (an enabled channel without its secret; an SMTP channel without
# login needs none), accessProtectionStatus,
# targets [{targetId, name, url, status: up|down|paused|pending, upPercent, downEventCount,
# lastCheckedAt, failureDetail}], observedAt}. Exit 1: the test channel is unknown, disabled or
# lacks its secret.
verb_availability_apply() {
	local op config secrets id url paused code checks= results='{}' protection=incomplete data
	op=$(id_opt operation-id)
	config=$(opt config)
	secrets=$(opt secrets)
	jq -e --arg op "$op" "$JQ_HUB_CONFIG"' and (.action | IN("install", "testNotification"))
		and all(.targets[]; .installationId | test("^[A-Za-z0-9_-]{1,128}$")) and (.notifications | type == "array")
		and (.pausedTargetIds | type == "array")' "$config" >/dev/null 2>&1 \
		&& jq -e '.controllerSecret | type == "string" and length > 0' "$secrets" >/dev/null 2>&1 \
		|| die "invalid hub configuration or secrets"
	ECHO_EVENTS=true
	install -d -m 700 "$HUB_DIR"
	exec 9>>"$HUB_DIR/.lock"
	flock 9
	if [ "$(jq -r .action "$config")" = testNotification ]; then
		data=$(jq -c --slurpfile s "$secrets" --arg at "$(now)" "$JQ_CHANNEL_READY"'.testNotificationId as $id | first(.notifications[]
			| select(.id == $id and .enabled and ready([$s[0].notificationSecrets[]?]))) | {channelId: .id, name, provider, testedAt: $at}' "$config")
		[ -n "$data" ] || { echo "selrevia-engine: the test channel is unknown, disabled or has no secret" >&2; exit 1; }
		printf '%s\n' "$data" >>"$HUB_DIR/notification-tests.jsonl"
	fi
	jq --arg k "$KUMA_VERSION" --arg at "$(now)" '{hubId, controllerId, controllerGeneration, kumaVersion: $k, updatedAt: $at}' "$config" >"$HUB_DIR/hub.json"
	jq '.targets' "$config" >"$HUB_DIR/targets.json"
	jq '.notifications' "$config" >"$HUB_DIR/channels.json"
	install -m 600 -- "$secrets" "$HUB_DIR/secrets.json"
	[ "$(stat -c %a "$HUB_DIR") $(stat -c %a "$HUB_DIR/secrets.json")" = "700 600" ] && protection=healthy
	while IFS=$'\t' read -r id url paused; do
		[ "$paused" = false ] || continue
		if code=$(curl -sS -o /dev/null --proto =http,https --max-time 10 -w '%{http_code}' --url "$url" 2>"$HUB_DIR/curl.err") \
			&& [ "$code" -lt 400 ]; then
			checks+=$(json_object "id=$id" status=up)$'\n'
		else
			checks+=$(json_object "id=$id" status=down "detail=$([ -s "$HUB_DIR/curl.err" ] && head -n 1 "$HUB_DIR/curl.err" || echo "HTTP $code")")$'\n'
		fi
	done < <(jq -r '.pausedTargetIds as $p | .targets[] | [.installationId, .url, (.installationId | IN($p[]))] | @tsv' "$config")
	rm -f -- "$HUB_DIR/curl.err"
	[ -f "$HUB_DIR/results.json" ] && results=$(cat "$HUB_DIR/results.json")
	data=$(jq -c --argjson old "$results" --argjson checks "$(jq -sc 'INDEX(.id)' <<<"$checks")" --slurpfile s "$secrets" \
		--arg at "$(now)" --arg k "$KUMA_VERSION" --arg protection "$protection" "$JQ_CHANNEL_READY"'.pausedTargetIds as $paused
		| ([.targets[].installationId | . as $id | ($old[$id] // {upCount: 0, downCount: 0, downEvents: 0}) as $o
			| {key: $id, value: (if $checks[$id] then $checks[$id].status as $st | $o + {upCount: ($o.upCount + if $st == "up" then 1 else 0 end),
				downCount: ($o.downCount + if $st == "down" then 1 else 0 end),
				downEvents: ($o.downEvents + if $st == "down" and $o.lastStatus != "down" then 1 else 0 end),
				lastStatus: $st, lastCheckedAt: $at, failureDetail: $checks[$id].detail} else $o end)}] | from_entries) as $results
		| {results: $results, result: {hubId, controllerGeneration, kumaVersion: $k,
			status: (if all(.notifications[] | select(.enabled); ready([$s[0].notificationSecrets[]?])) then "operational" else "warning" end),
			accessProtectionStatus: $protection, observedAt: $at, targets: [.targets[] | $results[.installationId] as $r
				| {targetId: .installationId, name, url, status: (if .installationId | IN($paused[]) then "paused" else $r.lastStatus // "pending" end),
				upPercent: (if $r.upCount + $r.downCount > 0 then 100 * $r.upCount / ($r.upCount + $r.downCount) else null end),
				downEventCount: $r.downEvents, lastCheckedAt: $r.lastCheckedAt, failureDetail: $r.failureDetail}]}}' "$config")
	jq '.results' <<<"$data" >"$HUB_DIR/results.json"
	emit_event "$op" availability_result "$(jq -c .result <<<"$data")"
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
		install) verb_install ;;
		access-protection-ensure) verb_access_protection_ensure ;;
		diagnose) verb_diagnose ;;
		discover) verb_discover ;;
		update-inspect) verb_update_inspect ;;
		update) verb_update ;;
		update-rollback) verb_update_rollback ;;
		backup) verb_backup ;;
		backup-list | backup-verify | backup-delete) verb_backup_manage ;;
		repository-verify) verb_repository_verify ;;
		restore-inspect) verb_restore_inspect ;;
		restore-prepare) verb_restore_prepare ;;
		restore) verb_restore ;;
		monitoring-query) verb_monitoring_query ;;
		composition-inspect) verb_composition_inspect ;;
		composition-apply) verb_composition_apply ;;
		composition-secret-read) verb_composition_secret_read ;;
		availability-preflight) verb_availability_preflight ;;
		availability-apply) verb_availability_apply ;;
		*) die "unknown verb: $VERB" ;;
	esac
}

main "$@"
