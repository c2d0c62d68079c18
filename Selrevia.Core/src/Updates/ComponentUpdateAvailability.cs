namespace Selrevia.Core.Updates;

/// <summary>
/// Whether a component update can be chosen; only Available can.
/// </summary>
public enum ComponentUpdateAvailability
{
    Available,
    UpToDate,
    Blocked,
    Unknown
}
