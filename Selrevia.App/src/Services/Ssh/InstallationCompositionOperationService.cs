/*
 * Runs installation-composition operations on a remote server through the injected engine
 * transport. Each public method checks the operation id, builds command text with
 * EngineRemoteCommandBuilder, and sends it through RunTransportAsync with the same 15-minute
 * timeout. Launch commands carry payload lines: the engine script, plus the serialized
 * configuration and an optional sensitive secrets line for composition launches. Transport
 * failures become InstallationOperationException, tagged Launch by default or Observation for
 * polling. Start methods discard the output. Observe methods return the events after a given
 * sequence number, so a caller can launch once and then poll with the last sequence it has seen.
 */
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;
using System.Text;
using System.Text.Json;
namespace Selrevia.App.Services.Ssh;
public sealed class InstallationCompositionOperationService(IEngineTransport transport) : IInstallationCompositionOperationService
{
    /// <summary>
    /// Every transport call made here uses this one timeout, including the short observe and
    /// diagnostic-log reads.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Used only to serialize the secrets payload. PropertyNamingPolicy does not rename dictionary
    /// keys, so the keys written in BuildSecretsPayload appear exactly as spelled there.
    /// </summary>
    private static readonly JsonSerializerOptions SecretOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Used to deserialize the caddy section of the inspection state. Matching is case-sensitive,
    /// so the JSON must use the exact camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions CompositionOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false };
    /// <summary>
    /// A secret-read response must be a single line made of this marker followed by base64 text.
    /// </summary>
    private const string SecretResponsePrefix = "SELREVIA_SECRET_V1:";
    /// <summary>
    /// Parses every event in the output from sequence 0. It throws a Protocol failure unless the
    /// output has a composition_inspection_completed event and at least one composition_state
    /// event. The data of the last state event goes to ParseState.
    /// </summary>
    public async Task<InstallationCompositionState> InspectAsync(InstallationCompositionInspectionRequest request, CancellationToken cancellationToken = default)
    {
        ValidateIdentity(request.OperationId);
        EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
        EngineTransportResult result = await RunTransportAsync(request.Connection, request.AcceptedHostKey, EngineRemoteCommandBuilder.BuildCompositionInspection(request.OperationId, engine.Checksum), [engine], cancellationToken);
        IReadOnlyList<InstallationOperationEvent> events = Parse(result.StandardOutput, request.OperationId, 0);
        if (!events.Any(item => item.Type == "composition_inspection_completed"))
        {
            throw new InstallationOperationException(InstallationOperationFailure.Protocol);
        }

        // LastOrDefault means that when several state events arrive, only the latest one is used.
        InstallationOperationEvent state = events.LastOrDefault(item => item.Type == "composition_state") ?? throw new InstallationOperationException(InstallationOperationFailure.Protocol);
        return ParseState(state.Data);
    }
    /// <summary>
    /// Sends the launch only and ignores its output. Progress is read afterwards with
    /// ObserveAccessProtectionAsync and the same operation id.
    /// </summary>
    public async Task StartAccessProtectionAsync(InstallationAccessProtectionOperationRequest request, CancellationToken cancellationToken = default)
    {
        ValidateIdentity(request.OperationId);
        EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
        _ = await RunTransportAsync(request.Connection, request.AcceptedHostKey, EngineRemoteCommandBuilder.BuildAccessProtectionLaunch(request.OperationId, engine.Checksum), [engine], cancellationToken);
    }

    public async Task<IReadOnlyList<InstallationOperationEvent>> ObserveAccessProtectionAsync(
        InstallationAccessProtectionOperationRequest request,
        long afterSequence,
        CancellationToken cancellationToken = default)
    {
        ValidateIdentity(request.OperationId);
        // A negative sequence throws ArgumentOutOfRangeException before any connection is opened.
        ArgumentOutOfRangeException.ThrowIfNegative(afterSequence);
        // An observe sends no payloads. Its transport failures are reported as Observation instead
        // of the default Launch.
        EngineTransportResult result = await RunTransportAsync(
            request.Connection,
            request.AcceptedHostKey,
            EngineRemoteCommandBuilder.BuildObserve(request.OperationId, afterSequence),
            Array.Empty<EnginePayload>(),
            cancellationToken,
            InstallationOperationFailure.Observation);
        return Parse(result.StandardOutput, request.OperationId, afterSequence);
    }

    /// <summary>
    /// Reads one stored module secret from the server. The module and key must pass a fixed
    /// allow-list before anything is sent.
    /// </summary>
    public async Task<string> ReadManagedContainerModuleSecretAsync(InstallationCompositionSecretReadRequest request, CancellationToken cancellationToken = default)
    {
        ValidateIdentity(request.OperationId);
        OperationIdValidation.Validate(request.InstallationId);
        // Playwright accepts any secret key, subject to the blank and length checks below. Qdrant
        // and docling accept only "api-key", and valkey accepts only "password". For example,
        // qdrant with "password" is rejected.
        bool playwright = string.Equals(request.ModuleId, "playwright", StringComparison.Ordinal);
        bool qdrant = string.Equals(request.ModuleId, "qdrant", StringComparison.Ordinal)
            && string.Equals(request.SecretKey, "api-key", StringComparison.Ordinal);
        bool docling = string.Equals(request.ModuleId, "docling", StringComparison.Ordinal)
            && string.Equals(request.SecretKey, "api-key", StringComparison.Ordinal);
        bool valkey = string.Equals(request.ModuleId, "valkey", StringComparison.Ordinal)
            && string.Equals(request.SecretKey, "password", StringComparison.Ordinal);
        // Also rejects blank keys and keys over 256 characters. A 300-character playwright key
        // fails here even though playwright accepts any name.
        if ((!playwright && !qdrant && !docling && !valkey) || string.IsNullOrWhiteSpace(request.SecretKey) || request.SecretKey.Length > 256)
        {
            throw new FormatException("Managed container secret reference is invalid.");
        }
        EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
        EngineTransportResult result = await RunTransportAsync(
            request.Connection,
            request.AcceptedHostKey,
            EngineRemoteCommandBuilder.BuildCompositionSecretRead(request.OperationId, engine.Checksum, request.InstallationId, request.ModuleId, request.SecretKey),
            [engine],
            cancellationToken);
        return ParseSecretResponse(result.StandardOutput);
    }

    /// <summary>
    /// Validates with matching secrets required, then sends the payloads in this order: engine,
    /// configuration, optional secrets. The launch command receives each payload's checksum. The
    /// secrets checksum is null when there is no secrets line.
    /// </summary>
    public async Task StartAsync(InstallationCompositionOperationRequest request, CancellationToken cancellationToken = default)
    {
        Validate(request, requireMatchingSecrets: true);
        EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
        // The configuration travels as UTF-8 JSON wrapped in a base64 line.
        EnginePayload configuration = EnginePayload.Base64Line(Encoding.UTF8.GetBytes(InstallationCompositionConfigurationJson.Serialize(request.Configuration)));
        byte[]? secrets = BuildSecretsPayload(request);
        // BuildSecretsPayload returns null when there are no backup secrets and no module secrets.
        // In that case no secrets line is added.
        EnginePayload? secretPayload = secrets is null ? null : EnginePayload.Base64Line(secrets, isSensitive: true);
        var payloads = new List<EnginePayload> { engine, configuration };
        if (secretPayload is not null)
        {
            payloads.Add(secretPayload);
        }
        _ = await RunTransportAsync(request.Connection, request.AcceptedHostKey, EngineRemoteCommandBuilder.BuildCompositionLaunch(request.OperationId, engine.Checksum, configuration.Checksum, secretPayload?.Checksum), payloads, cancellationToken);
    }
    /// <summary>
    /// Skips the backup-secret matching check, so a request whose secrets no longer match its
    /// configuration can still observe. The configuration itself and any playwright secrets are
    /// still validated.
    /// </summary>
    public async Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationCompositionOperationRequest request, long afterSequence, CancellationToken cancellationToken = default)
    {
        Validate(request, requireMatchingSecrets: false);
        ArgumentOutOfRangeException.ThrowIfNegative(afterSequence);
        EngineTransportResult result = await RunTransportAsync(request.Connection, request.AcceptedHostKey, EngineRemoteCommandBuilder.BuildObserve(request.OperationId, afterSequence), Array.Empty<EnginePayload>(), cancellationToken, InstallationOperationFailure.Observation);
        return Parse(result.StandardOutput, request.OperationId, afterSequence);
    }
    /// <summary>
    /// Returns the raw standard output without parsing it. Transport failures here use the default
    /// Launch failure kind.
    /// </summary>
    public async Task<string> ReadDiagnosticLogAsync(InstallationCompositionOperationRequest request, CancellationToken cancellationToken = default)
    {
        Validate(request, requireMatchingSecrets: false);
        EngineTransportResult result = await RunTransportAsync(request.Connection, request.AcceptedHostKey, EngineRemoteCommandBuilder.BuildDiagnosticLog(request.OperationId), [], cancellationToken);
        return result.StandardOutput;
    }
    /// <summary>
    /// Maps the composition_state JSON to an InstallationCompositionState. Required properties use
    /// GetProperty and throw KeyNotFoundException when absent. Every listed exception type,
    /// including the InvalidOperationException thrown for a wrong JSON kind, is rethrown as a
    /// Protocol failure.
    /// </summary>
    internal static InstallationCompositionState ParseState(JsonElement data)
    {
        try
        {
            JsonElement backup = data.GetProperty("backup");
            // The repository is null when the property is absent or is not an object, for example
            // JSON null.
            BackupRepository? repository = backup.TryGetProperty("repository", out JsonElement element) && element.ValueKind == JsonValueKind.Object ? ParseRepository(element) : null;
            JsonElement retention = backup.GetProperty("retention");
            JsonElement valkey = data.GetProperty("valkey");
            // A worker count outside the ValkeyConfiguration bounds throws
            // InvalidOperationException, which the catch below turns into a Protocol failure.
            int workerCount = data.GetProperty("maximumValkeyWorkerCount").GetInt32();
            if (workerCount is < ValkeyConfiguration.MinimumWorkerCount or > ValkeyConfiguration.MaximumWorkerCount)
            {
                throw new InvalidOperationException("The server worker capacity is invalid.");
            }
            IReadOnlyDictionary<string, IReadOnlySet<string>> availableModuleSecretKeys =
                ParseAvailableManagedContainerModuleSecretKeys(data);
            // For monitoring, qdrant, docling and gotenberg, a missing section yields that
            // module's Disabled configuration. A missing status yields Healthy, while a missing
            // access-protection status yields Missing.
            ManagedContainerModuleConfiguration monitoring =
                data.TryGetProperty("monitoring", out JsonElement monitoringElement)
                    ? ManagedContainerModuleConfigurationJson.Deserialize(
                        MonitoringManagedContainerModule.Definition,
                        monitoringElement.GetRawText())
                    : MonitoringManagedContainerModule.Disabled;
            InstallationCompositionHealth monitoringHealth =
                data.TryGetProperty("monitoringStatus", out JsonElement monitoringStatus)
                    ? ParseHealth(monitoringStatus.GetString())
                    : InstallationCompositionHealth.Healthy;
            ManagedContainerModuleConfiguration qdrant =
                data.TryGetProperty("qdrant", out JsonElement qdrantElement)
                    ? ManagedContainerModuleConfigurationJson.Deserialize(
                        QdrantManagedContainerModule.Definition,
                        qdrantElement.GetRawText())
                    : QdrantManagedContainerModule.Disabled;
            InstallationCompositionHealth qdrantHealth =
                data.TryGetProperty("qdrantStatus", out JsonElement qdrantStatus)
                    ? ParseHealth(qdrantStatus.GetString())
                    : InstallationCompositionHealth.Healthy;
            ManagedContainerModuleConfiguration docling =
                data.TryGetProperty("docling", out JsonElement doclingElement)
                    ? ManagedContainerModuleConfigurationJson.Deserialize(
                        DoclingManagedContainerModule.Definition,
                        doclingElement.GetRawText())
                    : DoclingManagedContainerModule.Disabled;
            InstallationCompositionHealth doclingHealth =
                data.TryGetProperty("doclingStatus", out JsonElement doclingStatus)
                    ? ParseHealth(doclingStatus.GetString())
                    : InstallationCompositionHealth.Healthy;
            ManagedContainerModuleConfiguration gotenberg =
                data.TryGetProperty("gotenberg", out JsonElement gotenbergElement)
                    ? ManagedContainerModuleConfigurationJson.Deserialize(
                        GotenbergManagedContainerModule.Definition,
                        gotenbergElement.GetRawText())
                    : GotenbergManagedContainerModule.Disabled;
            InstallationCompositionHealth gotenbergHealth =
                data.TryGetProperty("gotenbergStatus", out JsonElement gotenbergStatus)
                    ? ParseHealth(gotenbergStatus.GetString())
                    : InstallationCompositionHealth.Healthy;
            // An absent caddy section falls back to the default. A JSON null deserializes to null,
            // and ThrowIfNull then raises ArgumentNullException, which is an ArgumentException and
            // so ends as a Protocol failure.
            CaddyConfiguration? caddy = data.TryGetProperty("caddy", out JsonElement caddyElement)
                ? JsonSerializer.Deserialize<CaddyConfiguration>(caddyElement.GetRawText(), CompositionOptions)
                : CaddyConfiguration.Default;
            ArgumentNullException.ThrowIfNull(caddy);
            // The playwright section, the playwright status and all three core statuses are
            // required. Valkey's "suspended" flag is false when absent.
            return new InstallationCompositionState(
                InstallationId: data.GetProperty("installationId").GetString(),
                Domain: data.GetProperty("domain").GetString(),
                Components: data.GetProperty("components").EnumerateArray().Select(item => item.GetString())
                    .ToArray(),
                Backup: new BackupConfiguration(
                    backup.GetProperty("enabled").GetBoolean(),
                    repository,
                    backup.GetProperty("schedule").GetString(),
                    new BackupRetention(
                        retention.GetProperty("allCopiesForDays").GetInt32(),
                        retention.GetProperty("daily").GetInt32(),
                        retention.GetProperty("monthly").GetInt32())),
                BackupStatus: ParseHealth(backup.GetProperty("status").GetString()),
                Valkey: new ValkeyConfiguration(
                    valkey.GetProperty("enabled").GetBoolean(),
                    valkey.GetProperty("workerCount").GetInt32(),
                    valkey.GetProperty("workerConcurrency").GetInt32(),
                    valkey.TryGetProperty("suspended", out JsonElement suspended) && suspended.GetBoolean()),
                ValkeyStatus: ParseHealth(valkey.GetProperty("status").GetString()),
                ValkeyMaximumWorkerCount: workerCount,
                Playwright: ManagedContainerModuleConfigurationJson.Deserialize(
                    PlaywrightManagedContainerModule.Definition,
                    data.GetProperty("playwright").GetRawText()),
                PlaywrightStatus: ParseHealth(data.GetProperty("playwrightStatus").GetString()),
                Monitoring: monitoring,
                MonitoringStatus: monitoringHealth,
                Qdrant: qdrant,
                QdrantStatus: qdrantHealth,
                N8n: ParseHealth(
                    data.GetProperty("core").GetProperty("n8n").GetString()),
                Postgresql: ParseHealth(
                    data.GetProperty("core").GetProperty("postgresql").GetString()),
                Caddy: ParseHealth(
                    data.GetProperty("core").GetProperty("caddy").GetString()),
                AccessProtectionStatus:
                    data.TryGetProperty("accessProtectionStatus", out JsonElement accessProtectionStatus)
                        ? ParseHealth(accessProtectionStatus.GetString())
                        : InstallationCompositionHealth.Missing,
                AvailableManagedContainerModuleSecretKeys: availableModuleSecretKeys,
                caddy)
            {
                // Docling and gotenberg values are set through the initializer rather than
                // constructor arguments.
                Docling = docling,
                Gotenberg = gotenberg,
                DoclingHealth = doclingHealth,
                GotenbergHealth = gotenbergHealth,
            };
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException)
        {
            // The original exception is kept as the inner exception of the Protocol failure.
            throw new InstallationOperationException(InstallationOperationFailure.Protocol, exception);
        }
    }
    /// <summary>
    /// Delegates to the shared protocol parser, passing the operation id and the sequence after
    /// which events are wanted. Its JSON, format and state errors become Protocol failures.
    /// </summary>
    private static IReadOnlyList<InstallationOperationEvent> Parse(string output, string operationId, long afterSequence)
    {
        try
        {
            return InstallationOperationProtocolParser.Parse(output, operationId, afterSequence);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            throw new InstallationOperationException(InstallationOperationFailure.Protocol, exception);
        }
    }
    /// <summary>
    /// Shared by start, observe and diagnostic reads. The backup-secret checks run only when
    /// requireMatchingSecrets is true. The configuration and playwright-secret checks always run.
    /// </summary>
    private static void Validate(InstallationCompositionOperationRequest request, bool requireMatchingSecrets)
    {
        ValidateIdentity(request.OperationId);
        InstallationCompositionConfigurationJson.Validate(request.Configuration);
        // Secrets supplied while backup is disabled are rejected rather than silently dropped.
        if (requireMatchingSecrets && !request.Configuration.Backup.Enabled && request.BackupSecrets is not null)
        {
            throw new FormatException("Backup secrets do not match the desired composition.");
        }
        // The required set depends on the repository type. S3 needs the access key id, secret
        // access key and repository password. Any other repository needs the SFTP password and
        // repository password. Each required value must be non-empty and free of NUL, CR and LF.
        // An S3 request with an empty SftpPassword therefore passes.
        if (requireMatchingSecrets
            && request.BackupSecrets is { } secrets
            && (request.Configuration.Backup.Repository is S3BackupRepository
                ? new[] { secrets.AccessKeyId, secrets.SecretAccessKey, secrets.RepositoryPassword }
                : new[] { secrets.SftpPassword, secrets.RepositoryPassword })
            .Any(value => string.IsNullOrEmpty(value) || value.IndexOfAny(['\0', '\r', '\n']) >= 0))
        {
            throw new FormatException("Backup secrets are invalid.");
        }
        // Every playwright entry needs a non-blank key and a non-empty value without NUL.
        // Whitespace-only values are allowed.
        if (request.PlaywrightSecrets is not null
            && request.PlaywrightSecrets.Values.Any(
                static item => string.IsNullOrWhiteSpace(item.Key)
                    || string.IsNullOrEmpty(item.Value)
                    || item.Value.IndexOf('\0') >= 0))
        {
            throw new FormatException("Managed container secrets are invalid.");
        }
    }

    /// <summary>
    /// Accepts one trimmed line of marker plus base64 and decodes it as strict UTF-8. For example,
    /// "SELREVIA_SECRET_V1:YWJj\n" returns "abc".
    /// </summary>
    internal static string ParseSecretResponse(string output)
    {
        // Only trailing line breaks are removed, so a line break left inside the text means more
        // than one line and is rejected.
        string text = output.TrimEnd('\r', '\n');
        if (!text.StartsWith(SecretResponsePrefix, StringComparison.Ordinal)
            || text.IndexOfAny(['\r', '\n']) >= 0)
        {
            throw new InstallationOperationException(InstallationOperationFailure.Protocol);
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(text[SecretResponsePrefix.Length..]);
            // The second constructor argument makes invalid UTF-8 bytes throw
            // DecoderFallbackException, which the catch turns into a Protocol failure.
            string secret = new UTF8Encoding(false, true).GetString(bytes);
            if (string.IsNullOrEmpty(secret)
                || secret.Length > 8192
                || secret.IndexOfAny(['\0', '\r', '\n']) >= 0)
            {
                // A decoded secret that is empty, longer than 8192 characters, or contains NUL, CR
                // or LF is sent through the same catch.
                throw new FormatException();
            }
            return secret;
        }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException)
        {
            throw new InstallationOperationException(
                InstallationOperationFailure.Protocol,
                exception);
        }
    }

    /// <summary>
    /// Reads the optional map from module id to the secret key names present on the server. An
    /// absent or null property yields an empty map. Any other non-object value is a JsonException.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlySet<string>>
        ParseAvailableManagedContainerModuleSecretKeys(JsonElement data)
    {
        var result = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        if (!data.TryGetProperty(
                "availableManagedContainerModuleSecretKeys",
                out JsonElement element)
            || element.ValueKind == JsonValueKind.Null)
        {
            return result;
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Managed container secret presence is invalid.");
        }
        foreach (JsonProperty moduleProperty in element.EnumerateObject())
        {
            // EnumerateObject can yield repeated property names, so ContainsKey rejects a
            // duplicate module. Names are limited to 128 characters and arrays to 64 entries.
            if (string.IsNullOrWhiteSpace(moduleProperty.Name)
                || moduleProperty.Name.Length > 128
                || result.ContainsKey(moduleProperty.Name)
                || moduleProperty.Value.ValueKind != JsonValueKind.Array
                || moduleProperty.Value.GetArrayLength() > 64)
            {
                throw new JsonException("Managed container secret keys are invalid.");
            }
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonElement key in moduleProperty.Value.EnumerateArray())
            {
                // GetString on a non-string, non-null element throws InvalidOperationException,
                // which ParseState turns into a Protocol failure. A JSON null gives null and fails
                // the blank check.
                string? text = key.GetString();
                if (string.IsNullOrWhiteSpace(text)
                    || text.Length > 256
                    || text.IndexOf('\0') >= 0
                    || !keys.Add(text))
                {
                    throw new JsonException("Managed container secret key is invalid.");
                }
            }
            result[moduleProperty.Name] = keys;
        }
        return result;
    }
    /// <summary>
    /// Null or unrecognized values map to Incomplete, the same as "incomplete".
    /// </summary>
    private static InstallationCompositionHealth ParseHealth(string? value) => value switch
    {
        "healthy" => InstallationCompositionHealth.Healthy,
        "missing" => InstallationCompositionHealth.Missing,
        "stopped" => InstallationCompositionHealth.Stopped,
        "suspended" => InstallationCompositionHealth.Suspended,
        "disabled" => InstallationCompositionHealth.Disabled,
        "incomplete" => InstallationCompositionHealth.Incomplete,
        _ => InstallationCompositionHealth.Incomplete
    };
    /// <summary>
    /// Only "s3" and "sftp" are recognized, and any other type throws FormatException. The SFTP
    /// host-key algorithm and accepted fingerprint are null when absent or JSON null.
    /// </summary>
    private static BackupRepository ParseRepository(JsonElement repository)
    {
        string? type = repository.GetProperty("type").GetString();
        return type switch
        {
            "s3" => new S3BackupRepository(repository.GetProperty("endpoint").GetString(), repository.GetProperty("bucket").GetString(), repository.GetProperty("region").GetString()),
            "sftp" => new SftpBackupRepository(repository.GetProperty("profile").GetString(), repository.GetProperty("host").GetString(), repository.GetProperty("port").GetInt32(), repository.GetProperty("user").GetString(), repository.GetProperty("path").GetString(), repository.GetProperty("networkMode").GetString(), repository.TryGetProperty("hostKeyAlgorithm", out JsonElement algorithm) && algorithm.ValueKind != JsonValueKind.Null ? algorithm.GetString() : null, repository.TryGetProperty("acceptedHostFingerprint", out JsonElement fingerprint) && fingerprint.ValueKind != JsonValueKind.Null ? fingerprint.GetString() : null),
            _ => throw new FormatException("Unsupported backup repository.")
        };
    }
    /// <summary>
    /// Wraps the request's playwright secrets under the "playwright" module key before building the
    /// shared payload.
    /// </summary>
    internal static byte[]? BuildSecretsPayload(InstallationCompositionOperationRequest request) =>
        BuildSecretsPayload(request.BackupSecrets, request.PlaywrightSecrets is { } playwright ? new Dictionary<string, ManagedContainerModuleSecrets> { ["playwright"] = playwright } : null);

    /// <summary>
    /// The secrets line of the composition and installation launches; also used by
    /// InstallationOperationService.
    /// </summary>
    internal static byte[]? BuildSecretsPayload(BackupSecrets? backupSecrets, IReadOnlyDictionary<string, ManagedContainerModuleSecrets>? moduleSecrets)
    {
        // An empty module dictionary counts as no module secrets, so with no backup secrets the
        // result is null.
        if (backupSecrets is null && moduleSecrets is not { Count: > 0 })
        {
            return null;
        }

        var payload = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (backupSecrets is { } secrets)
        {
            // These three backup keys are always written, as JSON null when unset. The SFTP
            // password is written only when it is non-empty.
            payload["accessKeyId"] = secrets.AccessKeyId;
            payload["secretAccessKey"] = secrets.SecretAccessKey;
            payload["repositoryPassword"] = secrets.RepositoryPassword;
            if (!string.IsNullOrEmpty(secrets.SftpPassword))
            {
                payload["sftpPassword"] = secrets.SftpPassword;
            }
        }
        if (moduleSecrets is { Count: > 0 })
        {
            // Each module is written as an object with a single "values" member holding that
            // module's Values.
            payload["managedContainerModules"] = moduleSecrets.ToDictionary(module => module.Key, module => (object?)new { values = module.Value.Values }, StringComparer.Ordinal);
        }

        return JsonSerializer.SerializeToUtf8Bytes(payload, SecretOptions);
    }
    private static void ValidateIdentity(string operationId) => OperationIdValidation.Validate(operationId);
    /// <summary>
    /// Sends one command with its payloads under CommandTimeout. commandFailure chooses the failure
    /// kind that EngineTransportException is converted to, Launch unless the caller passes
    /// Observation.
    /// </summary>
    private async Task<EngineTransportResult> RunTransportAsync(SshConnectionRequest connection, SshHostKey acceptedHostKey, string commandText, IReadOnlyList<EnginePayload> payloads, CancellationToken cancellationToken, InstallationOperationFailure commandFailure = InstallationOperationFailure.Launch)
    {
        try
        {
            return await transport.ExecuteAsync(new EngineTransportRequest(connection, acceptedHostKey, commandText, CommandTimeout, payloads), cancellationToken);
        }
        catch (EngineTransportException exception)
        {
            throw exception.ToInstallationException(commandFailure);
        }
    }
}
