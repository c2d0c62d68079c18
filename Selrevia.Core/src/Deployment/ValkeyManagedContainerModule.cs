/*
 * Converts a typed Valkey configuration to and from the generic managed-container configuration,
 * using the module definition held in Definition for both directions. ToManagedConfiguration
 * writes the two worker settings as invariant-culture strings and validates the result against
 * Definition. FromManagedConfiguration resolves that form through the shared resolver with no
 * secrets and parses the worker values back. EnsureValid chains the two calls and throws if the
 * record does not survive the round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

// Provides the contract version 1 descriptor for the built-in Valkey queue backend.
//
// Valkey remains reconstructible and contains no durable data.
public static class ValkeyManagedContainerModule
{
    public const string ModuleId = "valkey";
    public const int SchemaVersion = 1;
    public const string ImageReference = "valkey/valkey:8-alpine";
    public const string VersionPrefix = "8";
    /// <summary>
    /// Each key constant names the setting in Definition, the value written by
    /// ToManagedConfiguration and the lookup in ParseSetting, so changing one changes all three
    /// together.
    /// </summary>
    public const string WorkerCountSettingKey = "worker-count";
    public const string WorkerConcurrencySettingKey = "worker-concurrency";

    /// <summary>
    /// The typed settings are mapped onto generic setting values and validated against Definition.
    /// A configuration outside the definition's bounds, such as a worker count above 8, throws
    /// here.
    /// </summary>
    public static ManagedContainerModuleConfiguration ToManagedConfiguration(ValkeyConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Resources always come from the definition defaults and no environment variables are
        // carried, so these fields hold no per-configuration values. The worker numbers are
        // written with the invariant culture so they come out as plain digits for ParseSetting to
        // read back.
        var managed = new ManagedContainerModuleConfiguration(
            Definition.SchemaVersion,
            Definition.ModuleId,
            configuration.Enabled,
            Definition.DefaultResources,
            new[]
            {
                new ManagedContainerSettingValue(
                    WorkerCountSettingKey,
                    configuration.WorkerCount.ToString(CultureInfo.InvariantCulture),
                    false),
                new ManagedContainerSettingValue(
                    WorkerConcurrencySettingKey,
                    configuration.WorkerConcurrency.ToString(CultureInfo.InvariantCulture),
                    false),
            },
            Array.Empty<ManagedContainerEnvironmentVariable>(),
            configuration.Suspended);
        // Validation runs after the whole object is built, so an out-of-range worker value throws
        // before the caller receives a configuration.
        ManagedContainerModuleValidation.EnsureValidConfiguration(Definition, managed);
        return managed;
    }

    /// <summary>
    /// Enabled and Suspended are copied directly from the input, while both worker values are read
    /// from the resolved settings.
    /// </summary>
    public static ValkeyConfiguration FromManagedConfiguration(ManagedContainerModuleConfiguration configuration)
    {
        // An empty secret set is passed in; only the plain worker settings are read from the
        // result.
        var resolved = ManagedContainerModuleResolver.Resolve(Definition, configuration, new ManagedContainerModuleSecrets(new Dictionary<string, string>()));
        return new ValkeyConfiguration(
            configuration.Enabled,
            ParseSetting(resolved, WorkerCountSettingKey),
            ParseSetting(resolved, WorkerConcurrencySettingKey),
            configuration.Suspended);
    }

    /// <summary>
    /// A round trip through the generic form must reproduce the same record. Otherwise a field was
    /// dropped or normalized, and this throws.
    /// </summary>
    public static void EnsureValid(ValkeyConfiguration configuration)
    {
        // The record comes back through both conversions, and != compares it with the original.
        if (FromManagedConfiguration(ToManagedConfiguration(configuration)) != configuration)
        {
            throw new InvalidOperationException("The Valkey managed container mapping is inconsistent.");
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, so only plain digit strings
    /// parse.
    /// </summary>
    private static int ParseSetting(ResolvedManagedContainerModuleConfiguration configuration, string key)
        => int.Parse(configuration.Settings[key], NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>
    /// The bounds on both worker settings come from the ValkeyConfiguration limits, so changing
    /// those limits changes which configurations ToManagedConfiguration rejects. The health check
    /// reads the password from VALKEY_PASSWORD, the only secret name declared here. The
    /// --no-auth-warning flag stops valkey-cli from warning that a password was passed on the
    /// command line.
    /// </summary>
    public static ManagedContainerModuleDefinition Definition { get; } = new(
        ModuleId,
        SchemaVersion,
        new ManagedContainerRuntimeDefinition(
            "valkey",
            new ManagedContainerImagePolicy(ImageReference, false, VersionPrefix, false),
            new[] { "default" },
            new[] { 6379 },
            false,
            false),
        new ManagedContainerResourceLimits(0, 512, 64),
        new[]
        {
            new ManagedContainerSettingDefinition(
                WorkerCountSettingKey,
                ManagedContainerSettingKind.Integer,
                true,
                new ManagedContainerSettingBinding(ManagedContainerSettingBindingKind.Runtime, "workerCount"),
                "1",
                ValkeyConfiguration.MinimumWorkerCount,
                ValkeyConfiguration.MaximumWorkerCount,
                null,
                "InstallValkeyWorkerCountLabel",
                null,
                true),
            new ManagedContainerSettingDefinition(
                WorkerConcurrencySettingKey,
                ManagedContainerSettingKind.Integer,
                true,
                new ManagedContainerSettingBinding(ManagedContainerSettingBindingKind.Runtime, "workerConcurrency"),
                "5",
                ValkeyConfiguration.MinimumWorkerConcurrency,
                ValkeyConfiguration.MaximumWorkerConcurrency),
        },
        new HashSet<string>(StringComparer.Ordinal) { "VALKEY_PASSWORD" },
        new[]
        {
            new ManagedContainerHealthCheckDefinition(
                "ping",
                ManagedContainerHealthCheckKind.Command,
                "valkey-cli --no-auth-warning -a \"$VALKEY_PASSWORD\" ping",
                5),
        },
        new ManagedContainerLifecycleDefinition(
            ManagedContainerBackupDisposition.Reconstructible,
            new[] { CoreManagedContainerModules.N8nModuleId },
            Array.Empty<string>(),
            true,
            true,
            true,
            true),
        DisplayNameKey: "CompositionValkeyTitle",
        DescriptionKey: "CompositionValkeyDescription",
        Role: ManagedContainerModuleRole.Optional,
        LegacyCpuLimitPercent: 100);
}
