namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Contains the display text for a backup comment prompt.
/// </summary>
/// <param name="Title">The prompt title.</param>
/// <param name="Message">The prompt message.</param>
/// <param name="ShowIncludeQdrantData">Indicates whether the include Qdrant data checkbox should be shown.</param>
/// <param name="IncludeQdrantDataLabel">The include Qdrant data checkbox label.</param>
public sealed record BackupCommentPrompt(
	string Title,
	string Message,
	bool ShowIncludeQdrantData = false,
	string IncludeQdrantDataLabel = "");
