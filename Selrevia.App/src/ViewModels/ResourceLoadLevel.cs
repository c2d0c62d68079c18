namespace Selrevia.App.ViewModels;

/// <summary>
/// Load level of a server resource.
/// </summary>
internal enum ResourceLoadLevel
{
    /// <summary>No value is available.</summary>
    Unavailable,

    /// <summary>Normal load.</summary>
    Normal,

    /// <summary>Elevated load.</summary>
    Warning,

    /// <summary>Critical load.</summary>
    Critical,
}
