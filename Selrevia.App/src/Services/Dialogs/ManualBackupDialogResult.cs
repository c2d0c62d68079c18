namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Represents the values entered in the manual backup dialog.
/// </summary>
/// <param name="Comment">The optional backup comment.</param>
/// <param name="IncludeQdrantData">Indicates whether Qdrant data should be included.</param>
public sealed record ManualBackupDialogResult(string Comment, bool IncludeQdrantData);
