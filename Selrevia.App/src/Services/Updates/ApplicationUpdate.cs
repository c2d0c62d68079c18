namespace Selrevia.App.Services.Updates;

/// <summary>
/// A newer release found by the update check. Handle is the updater's own description of the
/// release, handed back when it is downloaded and applied.
/// </summary>
public sealed record ApplicationUpdate(string Version, long SizeBytes, string? ReleaseNotes, object Handle);
