/*
 * Holds the components of an update and checks a chosen set of IDs against them. It returns the
 * IDs that cannot be selected, so an empty result means the selection is valid.
 */
namespace Selrevia.Core.Updates;

public sealed record InstallationUpdatePlan(
    IReadOnlyList<ComponentUpdateInfo> Components)
{
    public IReadOnlyList<string> ValidateSelection(
        IEnumerable<string> selectedComponentIds)
    {
        ArgumentNullException.ThrowIfNull(selectedComponentIds);

        var selected = selectedComponentIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var available = Components.Where(component => component.CanSelect)
            .Select(component => component.ComponentId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching ignores case and duplicates, and IDs missing from the plan are returned as
        // well.
        return selected.Where(componentId => !available.Contains(componentId)).ToArray();
    }
}
