/*
 * Builds bash command strings for a remote shell that deliver, verify and run a versioned engine
 * script on the target machine. Payloads arrive on stdin as base64 lines in a fixed order per
 * builder. Each one is checked against a caller-supplied SHA-256 hex digest before it is installed
 * or run. A mismatch exits 86, and a read, decode or write failure exits 85. Long-running work
 * starts as a transient systemd unit named from the operation id, which the cancel builder reuses.
 * Observe, action-read, action-response and cancel deliver no payload and run the engine already
 * installed at EnginePath, so an installing command must have run earlier.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace Selrevia.App.Services.Ssh;

/// <summary>Builds fixed engine command lines and delivers the engine only after its checksum is verified.</summary>
internal static class EngineRemoteCommandBuilder
{
    /// <summary>
    /// Fixed destination of the verified engine, installed with mode 700. Every builder that sends
    /// no engine payload runs whatever copy is already here.
    /// </summary>
    private const string EnginePath = "/usr/local/lib/selrevia/selrevia-engine.sh";

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into close-quote,
    /// double-quoted quote, reopen, so the shell reads it as one literal word. For example, it's
    /// becomes 'it'"'"'s'. An empty value becomes ''.
    /// </summary>
    public static string Quote(string value) => "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Streams the whole of stdin to remotePath with cat rather than reading a base64 line. It runs
    /// the script only if its digest matches. There is no set -e, so every step that can fail
    /// carries its own exit. umask 077 comes before cat, so the file is created owner-only. The
    /// EXIT trap deletes the script on success and on failure alike. The engine runs from
    /// remotePath and nothing is left installed.
    /// </summary>
    public static string BuildPreflight(
        string remotePath,
        string checksum,
        string operationId,
        string domain,
        string targetHost) =>
        string.Join(' ',
            $"script={Quote(remotePath)};",
            "umask 077;",
            "trap 'rm -f -- \"$script\"' EXIT;",
            "cat > \"$script\" || exit 85;",
            "chmod 600 \"$script\" || exit 85;",
            "actual=$(sha256sum -- \"$script\" | cut -d ' ' -f 1);",
            $"[ \"$actual\" = {Quote(checksum)} ] || exit 86;",
            "bash -- \"$script\" machine preflight",
            "--operation-id", Quote(operationId),
            "--domain", Quote(domain),
            "--target-host", Quote(targetHost));

    /// <summary>
    /// Formats afterSequence with the invariant culture so the number has no culture-specific
    /// formatting. For example, 42 yields --after-sequence 42.
    /// </summary>
    public static string BuildObserve(string operationId, long afterSequence) =>
        string.Join(' ',
            $"bash -- {EnginePath}",
            "machine observe --operation-id",
            Quote(operationId),
            "--after-sequence",
            afterSequence.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Both ids are quoted separately, so ids with spaces or quotes reach the engine as single
    /// arguments.
    /// </summary>
    public static string BuildOperationActionRead(string operationId, string actionId) =>
        string.Join(' ',
            $"bash -- {EnginePath}",
            "machine operation-action-read --operation-id",
            Quote(operationId),
            "--action-id",
            Quote(actionId));

    /// <summary>
    /// The decision text is passed through quoted and unchecked. Whatever values the engine accepts
    /// are decided there.
    /// </summary>
    public static string BuildOperationActionResponse(string operationId, string actionId, string decision) =>
        string.Join(' ',
            $"bash -- {EnginePath}",
            "machine operation-action-response --operation-id",
            Quote(operationId),
            "--action-id",
            Quote(actionId),
            "--decision",
            Quote(decision));

    /// <summary>
    /// Under set -eu, exit 87 means the unit was not running, and the engine cancel step is then
    /// never reached. If systemctl stop fails, the script also stops before the engine records the
    /// cancel.
    /// </summary>
    public static string BuildCancel(string operationId)
    {
        // Same unit name as the launch builders. The raw id is concatenated first, and the full
        // name is quoted as one word below.
        string unit = "selrevia-operation-" + operationId;
        return string.Join(' ',
            "set -eu;",
            $"systemctl is-active --quiet {Quote(unit)} || exit 87;",
            $"systemctl stop {Quote(unit)};",
            $"bash -- {EnginePath}",
            "machine cancel --operation-id",
            Quote(operationId));
    }

    public static string BuildDiagnosticLog(string operationId)
    {
        // Both paths embed the raw id and are quoted only as whole strings when used.
        string log = $"/var/lib/selrevia/operations/{operationId}/engine.log";
        string state = $"/var/lib/selrevia/operations/{operationId}/state.json";
        // Only set -u is used, so a failing cat or docker call does not end the script. tail is
        // the only step whose failure changes the result, through exit 1. The state section is
        // printed only when the file is readable. Container logs are printed only when the compose
        // file exists and the marker file holds this exact operation id. Their `|| true` and
        // `2>&1` keep docker errors in the output without failing the command.
        return string.Join(' ',
            "set -u;",
            $"if [ -r {Quote(state)} ]; then",
            "printf '===== Operation state =====\\n';",
            $"cat -- {Quote(state)};",
            "printf '\\n===== Engine log =====\\n';",
            "fi;",
            $"tail -n 500 -- {Quote(log)} || exit 1;",
            "if [ -f /opt/selrevia/compose.yaml ]",
            "&& [ -f /opt/selrevia/.operation-id ]",
            $"&& [ \"$(cat /opt/selrevia/.operation-id)\" = {Quote(operationId)} ]; then",
            "printf '\\n===== Caddy and n8n container logs =====\\n';",
            "docker compose --project-directory /opt/selrevia",
            "--file /opt/selrevia/compose.yaml logs --no-color --tail 200",
            "caddy n8n 2>&1 || true;",
            "fi");
    }

    /// <summary>
    /// Shared preamble for foreground engine runs. It reads one stdin line, decodes it into a temp
    /// file named with the shell PID ($$) so parallel runs do not collide, verifies it, installs it
    /// at EnginePath, then runs it. The arguments are appended as-is, so callers must pass them
    /// through Quote if they are not fixed words. Under set -eu a failed install aborts before the
    /// engine runs. The trap removes the temp file either way.
    /// </summary>
    public static string BuildEngineCommand(string engineChecksum, params string[] arguments) => string.Join(' ', new[]
        {
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            "trap 'rm -f -- \"$engine_tmp\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "engine_actual=$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1);",
            $"[ \"$engine_actual\" = {Quote(engineChecksum)} ] || exit 86;",
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            "/bin/bash --", Quote(EnginePath)
        }.Concat(arguments));

    /// <summary>
    /// Only the id and domain are quoted. The subcommand words are fixed.
    /// </summary>
    public static string BuildDiagnosticInspection(string operationId, string domain, string engineChecksum) =>
        BuildEngineCommand(engineChecksum,
            "machine", "diagnose",
            "--operation-id", Quote(operationId),
            "--domain", Quote(domain));

    /// <summary>
    /// Runs engine discovery in the foreground, after the same single-line engine delivery as
    /// BuildEngineCommand.
    /// </summary>
    public static string BuildDiscovery(string operationId, string engineChecksum) =>
        BuildEngineCommand(engineChecksum, "machine", "discover", "--operation-id", Quote(operationId));

    /// <summary>
    /// Foreground run, so the caller gets the inspection result from this command's own output and
    /// exit status.
    /// </summary>
    public static string BuildCompositionInspection(string operationId, string engineChecksum) =>
        BuildEngineCommand(engineChecksum, "machine", "composition-inspect",
            "--operation-id", Quote(operationId));

    /// <summary>
    /// Repeats BuildEngineCommand's delivery inline but runs the engine detached through
    /// systemd-run instead of in the foreground. If the unit is already active it exits 0 without
    /// starting a second copy, after the engine has already been replaced. Type=exec makes
    /// systemd-run return once the process has started, and --collect unloads the unit even after
    /// it fails.
    /// </summary>
    public static string BuildAccessProtectionLaunch(string operationId, string engineChecksum)
    {
        string unit = "selrevia-operation-" + operationId;
        return string.Join(' ',
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            "trap 'rm -f -- \"$engine_tmp\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "engine_actual=$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1);",
            $"[ \"$engine_actual\" = {Quote(engineChecksum)} ] || exit 86;",
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            $"systemctl is-active --quiet {Quote(unit)} && exit 0;",
            "systemd-run --quiet --collect --property=Type=exec",
            $"--unit={Quote(unit)}",
            "/bin/bash --", Quote(EnginePath),
            "machine access-protection-ensure --operation-id", Quote(operationId));
    }

    /// <summary>
    /// The period value is quoted and passed through. Which periods are accepted is checked by the
    /// engine.
    /// </summary>
    public static string BuildMonitoringQuery(string operationId, string engineChecksum, string period) =>
        BuildEngineCommand(engineChecksum,
            "machine", "monitoring-query", "--operation-id", Quote(operationId), "--period", Quote(period));

    /// <summary>
    /// All four identifiers are quoted separately. The engine prints the secret on this command's
    /// output, because the run is in the foreground.
    /// </summary>
    public static string BuildCompositionSecretRead(
        string operationId,
        string engineChecksum,
        string installationId,
        string moduleId,
        string secretKey) =>
        BuildEngineCommand(engineChecksum,
            "machine", "composition-secret-read",
            "--operation-id", Quote(operationId), "--installation-id", Quote(installationId),
            "--module-id", Quote(moduleId), "--secret-key", Quote(secretKey));

    /// <summary>
    /// Reads two stdin lines in order, engine then configuration. Both are decoded and both digests
    /// are checked before either file is installed, so a configuration mismatch leaves the previous
    /// engine in place. The configuration temp file sits beside its target with a .tmp suffix.
    /// </summary>
    public static string BuildUpdate(
        string operationId,
        string engineChecksum,
        string configurationChecksum,
        bool launchInBackground)
    {
        string incoming = "/var/lib/selrevia/incoming/" + operationId + ".json";
        string unit = "selrevia-operation-" + operationId;
        // With launchInBackground false, it runs update-inspect in the foreground with no unit
        // check. With true, it starts the detached update unit, or exits 0 if that unit is already
        // active.
        string launch = !launchInBackground
            ? string.Join(' ',
                "/bin/bash --", Quote(EnginePath), "machine update-inspect --operation-id", Quote(operationId),
                "--config", Quote(incoming))
            : string.Join(' ',
                $"systemctl is-active --quiet {Quote(unit)} && exit 0;",
                "systemd-run --quiet --collect --property=Type=exec",
                $"--unit={Quote(unit)}",
                "/bin/bash --", Quote(EnginePath),
                "machine update --operation-id",
                Quote(operationId),
                "--config",
                Quote(incoming));
        return string.Join(' ',
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia /var/lib/selrevia/incoming;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            $"config_tmp={Quote(incoming + ".tmp")};",
            "trap 'rm -f -- \"$engine_tmp\" \"$config_tmp\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "IFS= read -r config_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "printf '%s' \"$config_payload\" | base64 -d > \"$config_tmp\" || exit 85;",
            "engine_actual=$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1);",
            "config_actual=$(sha256sum -- \"$config_tmp\" | cut -d ' ' -f 1);",
            $"[ \"$engine_actual\" = {Quote(engineChecksum)} ] || exit 86;",
            $"[ \"$config_actual\" = {Quote(configurationChecksum)} ] || exit 86;",
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            $"install -m 600 -- \"$config_tmp\" {Quote(incoming)};",
            launch);
    }

    /// <summary>
    /// Only the engine payload is read. The snapshot id goes to the engine as a quoted argument.
    /// </summary>
    public static string BuildUpdateRollback(
        string operationId,
        string engineChecksum,
        string snapshotId)
    {
        string unit = "selrevia-operation-" + operationId;
        // The launch fragment is built first and appended after the install step, so the unit
        // always runs the engine just verified.
        string launch = string.Join(' ',
            $"systemctl is-active --quiet {Quote(unit)} && exit 0;",
            "systemd-run --quiet --collect --property=Type=exec",
            $"--unit={Quote(unit)}",
            "/bin/bash --", Quote(EnginePath),
            "machine update-rollback --operation-id",
            Quote(operationId),
            "--snapshot-id", Quote(snapshotId));
        return string.Join(' ',
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            "trap 'rm -f -- \"$engine_tmp\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "engine_actual=$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1);",
            $"[ \"$engine_actual\" = {Quote(engineChecksum)} ] || exit 86;",
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            launch);
    }

    /// <summary>
    /// Turns the optional single snapshot into a list of zero or one. Null means no --snapshot-id
    /// flag at all.
    /// </summary>
    public static string BuildBackup(
        string operationId,
        string engineChecksum,
        string action,
        string? snapshotId = null,
        bool includeQdrantData = false) =>
        BuildBackup(operationId, engineChecksum, action,
            snapshotId is null ? Array.Empty<string>() : [snapshotId], includeQdrantData);

    /// <summary>
    /// Reads two stdin lines, engine then a backup comment. The comment is decoded into a PID-named
    /// file under /run and handed to the unit as the systemd credential backup-comment. action is
    /// inserted unquoted into the command, so it must be one fixed word, such as the literals
    /// chosen in BuildBackupManagement.
    /// </summary>
    private static string BuildBackup(
        string operationId,
        string engineChecksum,
        string action,
        IReadOnlyList<string> snapshotIds,
        bool includeQdrantData = false)
    {
        string unit = "selrevia-operation-" + operationId;
        // Each id becomes its own flag, each fragment starting with a space because it is glued to
        // the quoted operation id. For example, ["a","b"] yields " --snapshot-id 'a' --snapshot-id
        // 'b'", and an empty list yields "".
        string snapshotArgument = string.Concat(snapshotIds.Select(
            snapshotId => " --snapshot-id " + Quote(snapshotId)));
        // Appended after the snapshot flags, using the same leading-space convention.
        string qdrantData = includeQdrantData ? " --include-qdrant-data" : string.Empty;
        return string.Join(' ',
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            "comment_tmp=/run/.selrevia-backup-comment-$$;",
            "trap 'rm -f -- \"$engine_tmp\" \"$comment_tmp\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "IFS= read -r comment_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "printf '%s' \"$comment_payload\" | base64 -d > \"$comment_tmp\" || exit 85;",
            "chmod 600 \"$comment_tmp\";",
            "engine_actual=$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1);",
            $"[ \"$engine_actual\" = {Quote(engineChecksum)} ] || exit 86;",
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            $"systemctl is-active --quiet {Quote(unit)} && exit 0;",
            "systemd-run --quiet --collect --property=Type=exec",
            $"--unit={Quote(unit)}",
            "--property=LoadCredential=backup-comment:$comment_tmp",
            "/bin/bash --", Quote(EnginePath),
            $"machine {action} --operation-id", Quote(operationId) + snapshotArgument + qdrantData);
    }

    /// <summary>
    /// Maps the action enum to the engine subcommand word. Any unlisted value throws
    /// ArgumentOutOfRangeException naming request before any command text is built. The Qdrant data
    /// flag is never set on this path.
    /// </summary>
    public static string BuildBackupManagement(
        BackupManagementOperationRequest request,
        string engineChecksum) =>
        BuildBackup(
            request.OperationId,
            engineChecksum,
            request.Action switch
            {
                BackupManagementAction.List => "backup-list",
                BackupManagementAction.Create => "backup",
                BackupManagementAction.Verify => "backup-verify",
                BackupManagementAction.Delete => "backup-delete",
                _ => throw new ArgumentOutOfRangeException(nameof(request))
            },
            request.SnapshotIds);

    /// <summary>
    /// Works in a caller-chosen directory that the EXIT trap removes with rm -rf, so remoteRoot
    /// must be reserved for this run because all of its contents are deleted. There is no set -e,
    /// so each step carries its own exit. The engine runs from the directory and nothing is
    /// installed at EnginePath. action is concatenated unquoted and must be a fixed word.
    /// </summary>
    public static string BuildThreePayloadInspection(
        string remoteRoot,
        string operationId,
        string engineChecksum,
        string configurationChecksum,
        string secretsChecksum,
        string action)
    {
        // Quoted once here, then always referenced as "$root" in the shell, so paths with spaces
        // stay intact.
        string root = Quote(remoteRoot);
        return string.Join(' ',
            $"root={root};",
            "umask 077;",
            "trap 'rm -rf -- \"$root\"' EXIT;",
            "install -d -m 700 -- \"$root\" || exit 85;",
            "IFS= read -r engine_payload || exit 85;",
            "IFS= read -r config_payload || exit 85;",
            "IFS= read -r secrets_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$root/engine.sh\" || exit 85;",
            "printf '%s' \"$config_payload\" | base64 -d > \"$root/config.json\" || exit 85;",
            "printf '%s' \"$secrets_payload\" | base64 -d > \"$root/secrets.json\" || exit 85;",
            "chmod 700 \"$root/engine.sh\"; chmod 600 \"$root/config.json\" \"$root/secrets.json\";",
            $"[ \"$(sha256sum -- \"$root/engine.sh\" | cut -d ' ' -f 1)\" = {Quote(engineChecksum)} ] || exit 86;",
            $"[ \"$(sha256sum -- \"$root/config.json\" | cut -d ' ' -f 1)\" = {Quote(configurationChecksum)} ] || exit 86;",
            $"[ \"$(sha256sum -- \"$root/secrets.json\" | cut -d ' ' -f 1)\" = {Quote(secretsChecksum)} ] || exit 86;",
            "bash -- \"$root/engine.sh\" machine " + action,
            "--operation-id", Quote(operationId),
            "--config \"$root/config.json\" --secrets \"$root/secrets.json\"");
    }

    /// <summary>
    /// Same flow as the three-payload form without the secrets line. Stdin must hold exactly the
    /// engine line, then the configuration line.
    /// </summary>
    public static string BuildTwoPayloadInspection(
        string remoteRoot,
        string operationId,
        string engineChecksum,
        string configurationChecksum,
        string action)
    {
        string root = Quote(remoteRoot);
        return string.Join(' ',
            $"root={root};",
            "umask 077;",
            "trap 'rm -rf -- \"$root\"' EXIT;",
            "install -d -m 700 -- \"$root\" || exit 85;",
            "IFS= read -r engine_payload || exit 85;",
            "IFS= read -r config_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$root/engine.sh\" || exit 85;",
            "printf '%s' \"$config_payload\" | base64 -d > \"$root/config.json\" || exit 85;",
            "chmod 700 \"$root/engine.sh\"; chmod 600 \"$root/config.json\";",
            $"[ \"$(sha256sum -- \"$root/engine.sh\" | cut -d ' ' -f 1)\" = {Quote(engineChecksum)} ] || exit 86;",
            $"[ \"$(sha256sum -- \"$root/config.json\" | cut -d ' ' -f 1)\" = {Quote(configurationChecksum)} ] || exit 86;",
            "bash -- \"$root/engine.sh\" machine " + action,
            "--operation-id", Quote(operationId), "--config \"$root/config.json\"");
    }

    /// <summary>
    /// Secrets are optional. With a null checksum only two stdin lines are read, and the secrets
    /// fragments become empty strings, whose extra join spaces the shell ignores. secrets_tmp is
    /// still assigned, so the trap can always name it. The secrets digest is checked only after the
    /// engine and configuration are installed, so a secrets mismatch exits 86 with those two
    /// already in place.
    /// </summary>
    public static string BuildInstallationLaunch(
        string operationId,
        string engineChecksum,
        string configurationChecksum,
        string? secretsChecksum = null)
    {
        string unit = "selrevia-operation-" + operationId;
        string incoming = "/var/lib/selrevia/incoming/" + operationId + ".json";
        string secretsIncoming = "/var/lib/selrevia/incoming/" + operationId + ".secrets.json";
        // This fragment reads the third stdin line only when a checksum is given, so the caller's
        // stdin must match that choice.
        string secretsWrite = secretsChecksum is null
            ? string.Empty
            : string.Join(' ',
                "IFS= read -r secrets_payload || exit 85;",
                $"printf '%s' \"$secrets_payload\" | base64 -d > \"$secrets_tmp\" || exit 85;",
                "secrets_actual=$(sha256sum -- \"$secrets_tmp\" | cut -d ' ' -f 1);",
                $"[ \"$secrets_actual\" = {Quote(secretsChecksum)} ] || exit 86;",
                $"install -m 600 -- \"$secrets_tmp\" {Quote(secretsIncoming)};");
        // Empty when there are no secrets, so the engine is called without --secrets.
        string secretsArgument = secretsChecksum is null
            ? string.Empty
            : "--secrets " + Quote(secretsIncoming);
        return string.Join(' ',
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia /var/lib/selrevia/incoming;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            $"config_tmp={Quote(incoming + ".tmp")};",
            $"secrets_tmp={Quote(secretsIncoming + ".tmp")};",
            "trap 'rm -f -- \"$engine_tmp\" \"$config_tmp\" \"$secrets_tmp\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "IFS= read -r config_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "printf '%s' \"$config_payload\" | base64 -d > \"$config_tmp\" || exit 85;",
            "engine_actual=$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1);",
            "config_actual=$(sha256sum -- \"$config_tmp\" | cut -d ' ' -f 1);",
            $"[ \"$engine_actual\" = {Quote(engineChecksum)} ] || exit 86;",
            $"[ \"$config_actual\" = {Quote(configurationChecksum)} ] || exit 86;",
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            $"install -m 600 -- \"$config_tmp\" {Quote(incoming)};",
            secretsWrite,
            $"systemctl is-active --quiet {Quote(unit)} && exit 0;",
            "systemd-run --quiet --collect --property=Type=exec",
            $"--unit={Quote(unit)}",
            "/bin/bash --", Quote(EnginePath),
            "machine install --operation-id",
            Quote(operationId),
            "--config",
            Quote(incoming),
            secretsArgument);
    }

    /// <summary>
    /// Unlike the install launch, every digest, including the secrets digest, is checked before the
    /// engine and configuration are installed. The secrets file, when present, is installed inside
    /// secretsVerify, just ahead of them.
    /// </summary>
    public static string BuildCompositionLaunch(
        string operationId,
        string engineChecksum,
        string configurationChecksum,
        string secretsChecksum)
    {
        string incoming = "/var/lib/selrevia/incoming/" + operationId + ".json";
        string secretsIncoming = "/var/lib/selrevia/incoming/" + operationId + ".secrets.json";
        string unit = "selrevia-operation-" + operationId;
        // The secrets line, if any, must follow the configuration line on stdin.
        string secretsRead = secretsChecksum is null ? string.Empty : "IFS= read -r secrets_payload || exit 85;";
        // secrets_tmp is assigned only here. The trap uses ${secrets_tmp:-} so that set -u does
        // not fail on an unset variable when there are no secrets.
        string secretsWrite = secretsChecksum is null
            ? string.Empty
            : $"secrets_tmp={Quote(secretsIncoming + ".tmp")}; " +
              "printf '%s' \"$secrets_payload\" | base64 -d > \"$secrets_tmp\" || exit 85;";
        // This runs after the engine and configuration checks and before their installs, so all
        // three digests are checked before the engine and configuration files are installed.
        string secretsVerify = secretsChecksum is null
            ? string.Empty
            : $"secrets_actual=$(sha256sum -- \"$secrets_tmp\" | cut -d ' ' -f 1); " +
              $"[ \"$secrets_actual\" = {Quote(secretsChecksum)} ] || exit 86; " +
              $"install -m 600 -- \"$secrets_tmp\" {Quote(secretsIncoming)};";
        // Appended last, so an empty value only leaves a trailing space.
        string secretsArgument = secretsChecksum is null ? string.Empty : "--secrets " + Quote(secretsIncoming);
        return string.Join(' ',
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia /var/lib/selrevia/incoming;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            $"config_tmp={Quote(incoming + ".tmp")};",
            "trap 'rm -f -- \"$engine_tmp\" \"$config_tmp\" \"${secrets_tmp:-}\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "IFS= read -r config_payload || exit 85;",
            secretsRead,
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "printf '%s' \"$config_payload\" | base64 -d > \"$config_tmp\" || exit 85;",
            secretsWrite,
            "engine_actual=$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1);",
            "config_actual=$(sha256sum -- \"$config_tmp\" | cut -d ' ' -f 1);",
            $"[ \"$engine_actual\" = {Quote(engineChecksum)} ] || exit 86;",
            $"[ \"$config_actual\" = {Quote(configurationChecksum)} ] || exit 86;",
            secretsVerify,
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            $"install -m 600 -- \"$config_tmp\" {Quote(incoming)};",
            $"systemctl is-active --quiet {Quote(unit)} && exit 0;",
            "systemd-run --quiet --collect --property=Type=exec",
            $"--unit={Quote(unit)}",
            "/bin/bash --", Quote(EnginePath),
            "machine composition-apply --operation-id",
            Quote(operationId),
            "--config",
            Quote(incoming),
            secretsArgument);
    }

    /// <summary>
    /// All three stdin lines are required. No file is installed until all three checksums match.
    /// A dry run adds --dry-run: the engine checks the snapshot and reports what it would restore
    /// without changing anything.
    /// </summary>
    public static string BuildRestoreLaunch(
        string operationId,
        string engineChecksum,
        string configurationChecksum,
        string secretsChecksum,
        bool dryRun = false)
    {
        // Uses the same unit and incoming-path naming as the install and composition launches, so
        // observe and cancel find this unit by operation id.
        string unit = "selrevia-operation-" + operationId;
        string incoming = "/var/lib/selrevia/incoming/" + operationId + ".json";
        string secretsIncoming = "/var/lib/selrevia/incoming/" + operationId + ".secrets.json";
        // The dry-run flag is glued onto the quoted secrets path, so it lands after the --secrets
        // value. If the unit is already active, the files are still replaced and the command exits
        // 0.
        return string.Join(' ',
            "set -eu;",
            "umask 077;",
            "install -d -m 700 /usr/local/lib/selrevia /var/lib/selrevia/incoming;",
            "engine_tmp=/usr/local/lib/selrevia/.engine-$$;",
            $"config_tmp={Quote(incoming + ".tmp")};",
            $"secrets_tmp={Quote(secretsIncoming + ".tmp")};",
            "trap 'rm -f -- \"$engine_tmp\" \"$config_tmp\" \"$secrets_tmp\"' EXIT;",
            "IFS= read -r engine_payload || exit 85;",
            "IFS= read -r config_payload || exit 85;",
            "IFS= read -r secrets_payload || exit 85;",
            "printf '%s' \"$engine_payload\" | base64 -d > \"$engine_tmp\" || exit 85;",
            "printf '%s' \"$config_payload\" | base64 -d > \"$config_tmp\" || exit 85;",
            "printf '%s' \"$secrets_payload\" | base64 -d > \"$secrets_tmp\" || exit 85;",
            $"[ \"$(sha256sum -- \"$engine_tmp\" | cut -d ' ' -f 1)\" = {Quote(engineChecksum)} ] || exit 86;",
            $"[ \"$(sha256sum -- \"$config_tmp\" | cut -d ' ' -f 1)\" = {Quote(configurationChecksum)} ] || exit 86;",
            $"[ \"$(sha256sum -- \"$secrets_tmp\" | cut -d ' ' -f 1)\" = {Quote(secretsChecksum)} ] || exit 86;",
            $"install -m 700 -- \"$engine_tmp\" {Quote(EnginePath)};",
            $"install -m 600 -- \"$config_tmp\" {Quote(incoming)};",
            $"install -m 600 -- \"$secrets_tmp\" {Quote(secretsIncoming)};",
            $"systemctl is-active --quiet {Quote(unit)} && exit 0;",
            "systemd-run --quiet --collect --property=Type=exec",
            $"--unit={Quote(unit)}",
            "/bin/bash --", Quote(EnginePath),
            "machine restore --operation-id", Quote(operationId),
            "--config", Quote(incoming), "--secrets", Quote(secretsIncoming) + (dryRun ? " --dry-run" : string.Empty));
    }

    public static string BuildRestorePreparationLaunch(
        string operationId,
        string engineChecksum,
        string configurationChecksum,
        string secretsChecksum)
    {
        // Derives the preparation command by ordinal text replacement of the restore subcommand,
        // with dryRun always false. If that fragment's spelling changes in BuildRestoreLaunch,
        // Replace matches nothing and a plain restore would be launched instead.
        return BuildRestoreLaunch(operationId, engineChecksum, configurationChecksum, secretsChecksum)
            .Replace(
                "machine restore --operation-id",
                "machine restore-prepare --operation-id",
                StringComparison.Ordinal);
    }
}
