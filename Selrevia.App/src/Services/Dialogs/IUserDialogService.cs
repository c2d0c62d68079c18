/*
 * Defines the app's dialog surface. Only information, error and confirmation dialogs must be
 * implemented. Every other member has a default body that either falls back to those three or
 * returns an empty result (null, false or Closed). An implementation therefore needs to override a
 * richer dialog before its result can be anything but that empty value. Callers should treat null
 * or false as the user making no choice.
 */
using System.Threading.Tasks;
using Selrevia.App.ViewModels;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.Core.Containers;

namespace Selrevia.App.Services.Dialogs;

public interface IUserDialogService
{
	Task ShowInformationAsync(string title, string message);

	Task ShowErrorAsync(string title, string message);

	Task<bool> ShowConfirmationAsync(string title, string message);

	Task<ApplicationSettingsPrompt?> ShowApplicationSettingsAsync(ApplicationSettingsPrompt prompt) => Task.FromResult<ApplicationSettingsPrompt?>(null);

	Task ShowApplicationUpdateAsync(ApplicationUpdateViewModel viewModel) => Task.CompletedTask;

	Task<AboutDialogResult> ShowAboutAsync(AboutDialogPrompt prompt) => Task.FromResult(AboutDialogResult.Closed);

	Task ShowCompactInformationAsync(string title, string message) => ShowInformationAsync(title, message);

	/// <summary>
	/// The markdown is passed unchanged as the plain message body.
	/// </summary>
	Task ShowContextHelpAsync(ContextHelpPrompt prompt) => ShowInformationAsync(prompt.Title, prompt.Markdown);

	/// <summary>
	/// The two newlines leave one blank line between the parts, e.g. "Running", a blank line, then
	/// the report text.
	/// </summary>
	Task ShowHighlightedInformationAsync(string title, string highlightedMessage, string message) =>
		ShowInformationAsync(title, highlightedMessage + System.Environment.NewLine + System.Environment.NewLine + message);

	/// <summary>
	/// The status becomes the highlighted line and the report becomes the body. The diagnostic-log
	/// button fields are ignored here, so the result is always Closed.
	/// </summary>
	async Task<InstanceStatusDialogResult> ShowInstanceStatusAsync(InstanceStatusPrompt prompt)
	{
		await ShowHighlightedInformationAsync(prompt.Title, prompt.Status, prompt.Report);
		return InstanceStatusDialogResult.Closed;
	}

	Task ShowDiagnosticLogAsync(string title, string log) => ShowInformationAsync(title, log);

	Task<string?> ShowBackupCommentPromptAsync(BackupCommentPrompt prompt) => Task.FromResult<string?>(null);

	/// <summary>
	/// A null comment, which is the default, yields a null result. Any other comment is wrapped
	/// with the second field set to false.
	/// </summary>
	async Task<ManualBackupDialogResult?> ShowManualBackupPromptAsync(BackupCommentPrompt prompt)
	{
		var comment = await ShowBackupCommentPromptAsync(prompt);
		return comment is null ? null : new ManualBackupDialogResult(comment, false);
	}

	/// <summary>
	/// Without an override, typed confirmation is never granted.
	/// </summary>
	Task<bool> ShowTypedConfirmationAsync(TypedConfirmationPrompt prompt) => Task.FromResult(false);

	Task<ServerProfileSelectionResult?> ShowServerProfileSelectionAsync(ServerProfileSelectionPrompt prompt) => Task.FromResult<ServerProfileSelectionResult?>(null);

	Task<BackupProfileSetupResult?> ShowBackupProfileSetupAsync(BackupProfileSetupPrompt prompt) => Task.FromResult<BackupProfileSetupResult?>(null);

	Task<BackupModuleSettingsResult?> ShowBackupModuleSettingsAsync(BackupModuleSettingsPrompt prompt) => Task.FromResult<BackupModuleSettingsResult?>(null);

	Task<ProfileArchiveExportDialogResult?> ShowProfileArchiveExportAsync() => Task.FromResult<ProfileArchiveExportDialogResult?>(null);

	Task<ProfileArchiveImportDialogResult?> ShowProfileArchiveImportAsync() => Task.FromResult<ProfileArchiveImportDialogResult?>(null);

	Task ShowProfileArchiveSuccessAsync(ProfileArchiveSuccessPrompt prompt) => ShowInformationAsync(prompt.Title, prompt.Message);

	/// <summary>
	/// Without an override, every host fingerprint prompt answers false.
	/// </summary>
	Task<bool> ShowHostFingerprintConfirmationAsync(HostFingerprintPrompt prompt) => Task.FromResult(false);

	Task<ManagedContainerModuleSettingsResult?> ShowManagedContainerModuleSettingsAsync(ManagedContainerModuleSettingsPrompt prompt) =>
		Task.FromResult<ManagedContainerModuleSettingsResult?>(null);

	Task<CaddySettingsResult?> ShowCaddySettingsAsync(CaddySettingsPrompt prompt) => Task.FromResult<CaddySettingsResult?>(null);
}
