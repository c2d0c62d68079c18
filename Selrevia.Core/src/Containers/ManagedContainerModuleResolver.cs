/*
 * Turns a module definition plus a validated configuration into two ordinal-keyed maps: setting
 * values by setting key, and environment variables by name. Each definition setting takes its
 * configured value or its default, and secret-bound settings are read from the secrets store
 * instead. Settings with an environment-variable binding also copy their value to the binding
 * target. Configured environment variables are applied afterwards, so they overwrite a bound
 * variable of the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrevia.Core.Containers;

/// <summary>
/// Both maps are excluded from JSON serialization, so only the configuration is written.
/// </summary>
public sealed record ResolvedManagedContainerModuleConfiguration(
    ManagedContainerModuleConfiguration Configuration,
    [property: System.Text.Json.Serialization.JsonIgnore] IReadOnlyDictionary<string, string> Settings,
    [property: System.Text.Json.Serialization.JsonIgnore] IReadOnlyDictionary<string, string> EnvironmentVariables);

/// <summary>
/// Resolves user settings, defaults and secrets into setting values and environment variables.
/// </summary>
public static class ManagedContainerModuleResolver
{
    public static ResolvedManagedContainerModuleConfiguration Resolve(
        ManagedContainerModuleDefinition definition,
        ManagedContainerModuleConfiguration configuration,
        ManagedContainerModuleSecrets secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        ManagedContainerModuleValidation.EnsureValidConfiguration(definition, configuration);
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        var environmentVariables = new Dictionary<string, string>(StringComparer.Ordinal);
        // ToDictionary throws if two configured settings share a key.
        var configured = configuration.Settings.ToDictionary(value => value.Key, StringComparer.Ordinal);
        foreach (var setting in definition.Settings)
        {
            // A setting missing from the configuration leaves value null, so its default value is
            // used.
            configured.TryGetValue(setting.Key, out var value);
            var resolved = ResolveValue(setting.Binding.ContainsSecret, value?.Value ?? setting.DefaultValue,
                ManagedContainerModuleSecrets.SettingKey(setting.Key), secrets, setting.Required,
                ManagedContainerModuleValidation.MaximumSettingValueLength);
            // Null comes only from an optional secret with no stored value, and such a setting is
            // left out of both maps.
            if (resolved is not null)
            {
                settings[setting.Key] = resolved;
                if (setting.Binding.Kind == ManagedContainerSettingBindingKind.EnvironmentVariable)
                    environmentVariables[setting.Binding.Target] = resolved;
            }
        }
        foreach (var variable in configuration.EnvironmentVariables)
        {
            // Configured variables are always passed as required, so ResolveValue cannot return
            // null here, which the null-forgiving operator relies on.
            var value = ResolveValue(variable.IsSecret, variable.Value,
                ManagedContainerModuleSecrets.EnvironmentVariableKey(variable.Name), secrets, true,
                ManagedContainerModuleValidation.MaximumEnvironmentVariableValueLength)!;
            environmentVariables[variable.Name] = value;
        }
        return new(configuration, settings, environmentVariables);
    }

    static string? ResolveValue(bool isSecret, string declaredValue, string secretKey,
        ManagedContainerModuleSecrets secrets, bool required, int maximumLength)
    {
        // Non-secret values are returned as declared, with no length or NUL check in this method.
        if (!isSecret) return declaredValue;
        // For a secret the declared value is ignored, and an empty stored value counts as missing.
        // For example, with a limit of 8, a 10-character stored secret throws.
        if (secrets.Values.TryGetValue(secretKey, out var value) && !string.IsNullOrEmpty(value))
        {
            if (value.Length > maximumLength || value.IndexOf('\0') >= 0)
                throw new InvalidOperationException($"Managed container secret is invalid: {secretKey}.");
            return value;
        }
        if (required) throw new InvalidOperationException($"Required managed container secret is unavailable: {secretKey}.");
        return null;
    }
}
