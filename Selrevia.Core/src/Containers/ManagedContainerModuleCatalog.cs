/*
 * Builds a read-only lookup of module definitions. The constructor copies the input once and
 * validates that snapshot as a whole catalog. If any check fails, it throws with every message
 * joined by spaces. Otherwise it keeps the snapshot in its original order for enumeration, plus an
 * ordinal, case-sensitive dictionary keyed by ModuleId for lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrevia.Core.Containers;

/// <summary>
/// Owns a validated set of managed container module definitions.
/// </summary>
public sealed class ManagedContainerModuleCatalog
{
    private readonly IReadOnlyDictionary<string, ManagedContainerModuleDefinition> _definitions;
    private readonly IReadOnlyList<ManagedContainerModuleDefinition> _ordered;

    public ManagedContainerModuleCatalog(IEnumerable<ManagedContainerModuleDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // Materializing once means validation, the dictionary and Definitions all see the same
        // items, even if the source enumerable would yield different items on a second pass.
        var ordered = definitions.ToArray();
        var errors = ManagedContainerModuleValidation.ValidateCatalog(ordered);
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", errors));
        }
        // ToDictionary throws ArgumentException on a repeated ModuleId, so construction fails on
        // duplicates that reach this line.
        _definitions = ordered.ToDictionary(definition => definition.ModuleId, StringComparer.Ordinal);
        _ordered = ordered;
    }

    public IReadOnlyCollection<ManagedContainerModuleDefinition> Definitions => _ordered;

    public bool TryGet(string moduleId, out ManagedContainerModuleDefinition definition)
    {
        // Null or whitespace ids throw rather than returning false.
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        return _definitions.TryGetValue(moduleId, out definition!);
    }

    /// <summary>
    /// Same lookup as TryGet, but a missing id becomes a KeyNotFoundException that names the id.
    /// </summary>
    public ManagedContainerModuleDefinition GetRequired(string moduleId)
        => TryGet(moduleId, out var definition)
            ? definition
            : throw new KeyNotFoundException($"Managed container module '{moduleId}' is not registered.");
}
