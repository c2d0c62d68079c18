/*
 * Converts module configurations to and from camel-case, indented JSON. Both directions run the
 * same definition-based validation, so a configuration that is written or returned has passed
 * EnsureValidConfiguration. Deserialize first rejects a JSON null and configurations with missing
 * required members, so validation never receives those.
 */
using System;
using System.Text.Json;

namespace Selrevia.Core.Containers;

public static class ManagedContainerModuleConfigurationJson
{
    /// <summary>
    /// Property matching is case-sensitive on read. A key spelled "ModuleId" instead of "moduleId"
    /// is ignored and leaves the member at its default, which the completeness check in Deserialize
    /// then rejects for the required members.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true,
    };

    /// <summary>
    /// Serializes a configuration after validating it against its definition.
    /// </summary>
    public static string Serialize(
        ManagedContainerModuleDefinition definition,
        ManagedContainerModuleConfiguration configuration)
    {
        ManagedContainerModuleValidation.EnsureValidConfiguration(definition, configuration);
        return JsonSerializer.Serialize(configuration, Options);
    }

    public static ManagedContainerModuleConfiguration Deserialize(
        ManagedContainerModuleDefinition definition,
        string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The JSON literal null deserializes to a null object, and this turns it into a
        // JsonException.
        var configuration = JsonSerializer.Deserialize<ManagedContainerModuleConfiguration>(json, Options)
            ?? throw new JsonException("Managed container configuration is empty.");
        // Members whose keys are absent stay null after deserialization. Checking them here gives
        // a clear error before validation would dereference them.
        if (string.IsNullOrWhiteSpace(configuration.ModuleId) || configuration.Resources is null || configuration.Settings is null || configuration.EnvironmentVariables is null)
        {
            throw new JsonException("Managed container configuration is incomplete.");
        }
        ManagedContainerModuleValidation.EnsureValidConfiguration(definition, configuration);
        return configuration;
    }
}
