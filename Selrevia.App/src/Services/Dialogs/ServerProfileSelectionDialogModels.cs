/*
 * Prompt and result records for the server profile selection dialog.
 */
using Selrevia.App.Services.Storage;

namespace Selrevia.App.Services.Dialogs;

public sealed record ServerProfileSelectionPrompt(
	string Title,
	string Message,
	IReadOnlyList<ServerProfileInfo> Profiles,
	bool ShowProfileManager = false);

public sealed record ServerProfileSelectionResult(
	ServerProfileSelectionAction Action,
	string? ProfileId = null);
