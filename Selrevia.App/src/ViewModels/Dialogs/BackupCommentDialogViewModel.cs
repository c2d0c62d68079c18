using ReactiveUI;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Validation;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Asks for the comment of a manual backup and, when offered, whether the Qdrant data goes along;
/// a comment that <see cref="BackupCommentValidation"/> refuses leaves no result.
/// </summary>
public sealed class BackupCommentDialogViewModel(BackupCommentPrompt prompt, ILocalizationService localization) : ReactiveObject
{
	private string _comment = string.Empty;
	private bool _includeQdrantData;

	public BackupCommentPrompt Prompt { get; } = prompt;

	public string ConfirmButtonText => localization["CommonConfirm"];

	public string CancelButtonText => localization["CommonCancel"];

	public string ValidationMessage => localization["ManagementBackupCommentInvalid"];

	public string Comment
	{
		get => _comment;
		set
		{
			this.RaiseAndSetIfChanged(ref _comment, value);
			this.RaisePropertyChanged(nameof(Result));
			this.RaisePropertyChanged(nameof(IsInvalid));
		}
	}

	public bool IncludeQdrantData
	{
		get => _includeQdrantData;
		set
		{
			this.RaiseAndSetIfChanged(ref _includeQdrantData, value);
			this.RaisePropertyChanged(nameof(Result));
		}
	}

	public bool IsInvalid => Result is null;

	/// <summary>Gets the answer to close with: the normalized comment; null while the comment is refused.</summary>
	public ManualBackupDialogResult? Result => BackupCommentValidation.IsValid(Comment)
		? new ManualBackupDialogResult(BackupCommentValidation.Normalize(Comment), Prompt.ShowIncludeQdrantData && IncludeQdrantData)
		: null;
}
