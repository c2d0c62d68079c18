namespace Selrevia.App.ViewModels;
using Material.Icons;
using Selrevia.App.Services.Ssh;
using ReactiveUI;
/// <summary>Selectable time range presented by the monitoring page.</summary>
public sealed class MonitoringPeriodOption : ReactiveObject
{
    private string _label;

    public MonitoringPeriodOption(MonitoringPeriod value, string label)
    {
        _label = label;
        Value = value;
    }

    /// <summary>Backend period value.</summary>
    public MonitoringPeriod Value { get; }

    /// <summary>Localized display label.</summary>
    public string Label => _label;

    /// <summary>
    /// Raises a change notification for Label only when the text differs, so bound views refresh
    /// when the language changes without recreating the option.
    /// </summary>
    internal void UpdateLabel(string label) => this.RaiseAndSetIfChanged(ref _label, label, nameof(Label));
}

/// <summary>Represents an installed Selrevia component.</summary>
public sealed record MonitoringInstalledComponent(string Name, MaterialIconKind Icon);
