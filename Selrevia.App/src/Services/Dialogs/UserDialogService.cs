/*
 * Every dialog goes through the private ShowAsync, which moves to the UI thread, opens the view in
 * the DialogHost named HostIdentifier, sets a pixel-snapping positioner and waits for the object
 * the dialog was closed with. Each public method then turns that object into its own result: "is
 * true" for yes/no dialogs, an "as" cast for record results, which gives null for any other value,
 * and a pattern match with a default for enum results. Dialogs whose view models close themselves
 * get the DialogSession through the opened callback. Export and import of the profile archive
 * share one path and pick the file with the main window's storage provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DialogHostAvalonia;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels;
using Selrevia.App.ViewModels.Dialogs;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.App.Views.Dialogs;

namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Shows the application's dialogs in the main window's <see cref="DialogHost"/>, whose Identifier must be
/// <see cref="HostIdentifier"/>. Each call waits until its dialog is closed; a dialog closed without an answer
/// counts as cancelled.
/// </summary>
public sealed class UserDialogService : IUserDialogService
{
	/// <summary>
	/// The Identifier of the DialogHost that wraps the main window's content.
	/// </summary>
	public const string HostIdentifier = "MainDialogHost";

	/// <summary>
	/// Kept without a dot, because it is used three ways: in the picker pattern
	/// "*.selrevia-profiles", in the suggested file name and as the save dialog's default
	/// extension.
	/// </summary>
	private const string ProfileArchiveExtension = "selrevia-profiles";

	/// <summary>
	/// All dialog button and label texts come from here at the moment each dialog is built.
	/// </summary>
	private readonly ILocalizationService _localization;
	private readonly IManagedContainerModuleSettingsEditorRegistry _moduleSettingsEditors;
	private readonly IProfileArchiveService _profileArchive;

	/// <summary>
	/// Initializes a new instance of the <see cref="UserDialogService"/> class.
	/// </summary>
	/// <param name="localization">Supplies the button and label texts.</param>
	/// <param name="moduleSettingsEditors">Creates the settings editor of a managed container module.</param>
	/// <param name="profileArchive">Exports and imports the profile archive.</param>
	public UserDialogService(
		ILocalizationService localization,
		IManagedContainerModuleSettingsEditorRegistry moduleSettingsEditors,
		IProfileArchiveService profileArchive)
	{
		_localization = localization;
		_moduleSettingsEditors = moduleSettingsEditors;
		_profileArchive = profileArchive;
	}

	/// <inheritdoc />
	public Task ShowInformationAsync(string title, string message) =>
		ShowNotificationAsync(new NotificationDialogViewModel(title, message, _localization["CommonClose"]));

	/// <inheritdoc />
	public Task ShowErrorAsync(string title, string message) =>
		ShowNotificationAsync(new NotificationDialogViewModel(title, message, _localization["CommonClose"]));

	/// <inheritdoc />
	public async Task<bool> ShowConfirmationAsync(string title, string message)
	{
		// The confirm and cancel texts are always the common ones; ShowTypedConfirmationAsync and
		// the host fingerprint dialog take their button texts from their prompts instead.
		var viewModel = new ConfirmationDialogViewModel(
			title,
			message,
			_localization["CommonConfirm"],
			_localization["CommonCancel"]);
		// Only a close value of exactly true confirms; null from a dialog dismissed without a
		// button, or any other value, gives false.
		return await ShowAsync(() => new ConfirmationDialog { DataContext = viewModel }) is true;
	}

	/// <inheritdoc />
	public Task ShowCompactInformationAsync(string title, string message) =>
		ShowNotificationAsync(new NotificationDialogViewModel(title, message, _localization["CommonClose"], IsCompact: true));

	/// <inheritdoc />
	public Task ShowContextHelpAsync(ContextHelpPrompt prompt)
	{
		// The prompt's Id is not passed on; the dialog only gets the title and the markdown.
		var viewModel = new ContextHelpDialogViewModel(prompt.Title, prompt.Markdown, _localization["CommonClose"]);
		// The returned task ends when the dialog closes, and the close value is dropped.
		return ShowAsync(() => new ContextHelpDialog { DataContext = viewModel });
	}

	/// <inheritdoc />
	public Task ShowHighlightedInformationAsync(string title, string highlightedMessage, string message) =>
		ShowNotificationAsync(new NotificationDialogViewModel(title, message, _localization["CommonClose"], highlightedMessage));

	/// <inheritdoc />
	public async Task<InstanceStatusDialogResult> ShowInstanceStatusAsync(InstanceStatusPrompt prompt)
	{
		var viewModel = new InstanceStatusDialogViewModel(prompt);
		// Any close value that is not an InstanceStatusDialogResult, such as null from a dismissed
		// dialog, counts as Closed.
		return await ShowAsync(() => new InstanceStatusDialog { DataContext = viewModel })
			is InstanceStatusDialogResult result
			? result
			: InstanceStatusDialogResult.Closed;
	}

	/// <inheritdoc />
	public Task ShowDiagnosticLogAsync(string title, string log)
	{
		var viewModel = new DiagnosticLogDialogViewModel(title, log, _localization["CommonClose"]);
		return ShowAsync(() => new DiagnosticLogDialog { DataContext = viewModel });
	}

	/// <inheritdoc />
	public async Task<bool> ShowHostFingerprintConfirmationAsync(HostFingerprintPrompt prompt)
	{
		// The three labels come from localization, while the title, explanation and both button
		// texts come from the prompt.
		var viewModel = new HostFingerprintDialogViewModel(
			prompt.Title,
			_localization["SshFingerprintAddressLabel"],
			prompt.Address,
			_localization["SshFingerprintKeyTypeLabel"],
			prompt.KeyType,
			_localization["SshFingerprintValueLabel"],
			prompt.Fingerprint,
			prompt.Explanation,
			prompt.ConfirmButtonText,
			prompt.CancelButtonText);
		// As with the plain confirmation, only true accepts the fingerprint.
		return await ShowAsync(() => new HostFingerprintDialog { DataContext = viewModel }) is true;
	}

	/// <inheritdoc />
	public async Task<ServerProfileSelectionResult?> ShowServerProfileSelectionAsync(ServerProfileSelectionPrompt prompt)
	{
		// The dialog shows the profiles from the prompt; the texts are the heading
		// "MainServerProfiles" and the common cancel text.
		var viewModel = new ServerProfileSelectionDialogViewModel(prompt, _localization["MainServerProfiles"], _localization["CommonCancel"]);
		// The dialog can close in three ways. With a clicked ServerProfileInfo, the result is a
		// Selected result carrying that profile's Id. With a complete
		// ServerProfileSelectionResult, it is passed on unchanged. With anything else, null
		// included, the view model's CancelResult is returned.
		return await ShowAsync(() => new ServerProfileSelectionDialog { DataContext = viewModel }) switch
		{
			ServerProfileInfo profile => new ServerProfileSelectionResult(ServerProfileSelectionAction.Selected, profile.Id),
			ServerProfileSelectionResult result => result,
			_ => viewModel.CancelResult,
		};
	}

	/// <inheritdoc />
	public async Task<BackupProfileSetupResult?> ShowBackupProfileSetupAsync(BackupProfileSetupPrompt prompt)
	{
		var viewModel = new BackupProfileSetupDialogViewModel(prompt, _localization);
		// When the dialog closes without a BackupProfileSetupResult, the cast gives null.
		return await ShowAsync(() => new BackupProfileSetupDialog { DataContext = viewModel }) as BackupProfileSetupResult;
	}

	/// <summary>
	/// Hosts the module's own editor; throws <see cref="InvalidOperationException"/> when no editor is registered
	/// for the module (see <see cref="IManagedContainerModuleSettingsEditorRegistry.HasEditor"/>).
	/// </summary>
	public async Task<ManagedContainerModuleSettingsResult?> ShowManagedContainerModuleSettingsAsync(
		ManagedContainerModuleSettingsPrompt prompt)
	{
		// The editor session and its view are created here, before ShowAsync runs. So the whole
		// method moves to the UI thread first; ShowAsync's own switch would come too late for
		// them.
		if (!Dispatcher.UIThread.CheckAccess())
		{
			// The nested task is awaited, so the caller gets the result from the UI-thread run.
			return await Dispatcher.UIThread.InvokeAsync(() => ShowManagedContainerModuleSettingsAsync(prompt));
		}

		using ManagedContainerModuleSettingsEditorSession session = _moduleSettingsEditors.Create(prompt);
		// This stays null until the DialogHost reports that the dialog is open. The view model's
		// close delegate uses "?.", so a close requested before then does nothing.
		DialogSession? dialogSession = null;
		// The session and this view model are both disposed when the method returns, which is
		// after the dialog has closed. The runtime switch starts on when the configuration is not
		// suspended.
		using var viewModel = new ManagedContainerModuleSettingsDialogViewModel(
			session.ViewModel,
			_localization["CommonApply"],
			_localization["CommonCancel"],
			result => dialogSession?.Close(result),
			prompt.AllowRuntimeControl,
			!prompt.Configuration.Suspended,
			_localization["ModuleSettingsRuntimeControl"],
			_localization["ModuleSettingsRuntimeControlDescription"],
			_localization["ModuleSettingsRuntimeOn"],
			_localization["ModuleSettingsRuntimeOff"]);
		// The opened callback fills dialogSession, so the view model can close the dialog with its
		// own result. A close value that is not a ManagedContainerModuleSettingsResult gives null.
		return await ShowAsync(
			() => new ManagedContainerModuleSettingsDialog(session.View) { DataContext = viewModel },
			opened => dialogSession = opened) as ManagedContainerModuleSettingsResult;
	}

	/// <inheritdoc />
	public async Task<CaddySettingsResult?> ShowCaddySettingsAsync(CaddySettingsPrompt prompt)
	{
		var viewModel = new CaddySettingsDialogViewModel(prompt, _localization);
		return await ShowAsync(() => new CaddySettingsDialog { DataContext = viewModel }) as CaddySettingsResult;
	}

	/// <inheritdoc />
	public async Task<ManualBackupDialogResult?> ShowManualBackupPromptAsync(BackupCommentPrompt prompt)
	{
		var viewModel = new BackupCommentDialogViewModel(prompt, _localization);
		return await ShowAsync(() => new BackupCommentDialog { DataContext = viewModel }) as ManualBackupDialogResult;
	}

	/// <inheritdoc />
	public async Task<bool> ShowTypedConfirmationAsync(TypedConfirmationPrompt prompt)
	{
		var viewModel = new TypedConfirmationDialogViewModel(prompt, _localization);
		return await ShowAsync(() => new TypedConfirmationDialog { DataContext = viewModel }) is true;
	}

	/// <inheritdoc />
	public async Task<BackupModuleSettingsResult?> ShowBackupModuleSettingsAsync(BackupModuleSettingsPrompt prompt)
	{
		var viewModel = new BackupModuleSettingsDialogViewModel(prompt, _localization);
		return await ShowAsync(() => new BackupModuleSettingsDialog { DataContext = viewModel }) as BackupModuleSettingsResult;
	}

	/// <inheritdoc />
	public async Task<AboutDialogResult> ShowAboutAsync(AboutDialogPrompt prompt) =>
		await ShowAsync(() => new AboutDialog { DataContext = prompt }) is AboutDialogResult result ? result : AboutDialogResult.Closed;

	/// <inheritdoc />
	public async Task<ApplicationSettingsPrompt?> ShowApplicationSettingsAsync(ApplicationSettingsPrompt prompt)
	{
		var viewModel = new ApplicationSettingsDialogViewModel(prompt, _localization);
		// The dialog closes with the view model itself to apply, and then the result is read from
		// it; any other close value gives null.
		return await ShowAsync(() => new ApplicationSettingsDialog { DataContext = viewModel }) is ApplicationSettingsDialogViewModel chosen
			? chosen.Result
			: null;
	}

	/// <inheritdoc />
	public Task ShowApplicationUpdateAsync(ApplicationUpdateViewModel viewModel) =>
		ShowAsync(() => new ApplicationUpdateDialog { DataContext = viewModel });

	/// <inheritdoc />
	public async Task<ProfileArchiveExportDialogResult?> ShowProfileArchiveExportAsync() =>
		await ShowProfileArchiveAsync(isExport: true) as ProfileArchiveExportDialogResult;

	/// <inheritdoc />
	public async Task<ProfileArchiveImportDialogResult?> ShowProfileArchiveImportAsync() =>
		await ShowProfileArchiveAsync(isExport: false) as ProfileArchiveImportDialogResult;

	/// <inheritdoc />
	public Task ShowProfileArchiveSuccessAsync(ProfileArchiveSuccessPrompt prompt) =>
		ShowAsync(() => new ProfileArchiveSuccessDialog { DataContext = prompt });

	/// <summary>
	/// This one path serves both export and import. The typed wrappers cast the close object, so a
	/// close value of the other kind gives null.
	/// </summary>
	private Task<object?> ShowProfileArchiveAsync(bool isExport)
	{
		// This follows the same pattern as the module settings dialog: the close delegate reads
		// the session, which the opened callback fills in later.
		DialogSession? session = null;
		var viewModel = new ProfileArchiveDialogViewModel(
			isExport, _localization, _profileArchive, () => PickArchiveFileAsync(isExport), result => session?.Close(result));
		return ShowAsync(() => new ProfileArchiveDialog { DataContext = viewModel }, opened => session = opened);
	}

	/// <summary>Asks for the archive file with the main window's file picker; null when none was chosen.</summary>
	private async Task<IStorageFile?> PickArchiveFileAsync(bool save)
	{
		// The storage provider is null when the app has no classic desktop lifetime or no main
		// window. In that case no picker opens.
		IStorageProvider? storage = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
		if (storage is null)
		{
			return null;
		}

		// There is one file type, named from localization, that matches "*.selrevia-profiles".
		FilePickerFileType type = new(_localization["ProfileArchiveFileType"]) { Patterns = ["*." + ProfileArchiveExtension] };
		string title = _localization[save ? "ProfileArchiveExportTitle" : "ProfileArchiveImportTitle"];
		// Saving returns the chosen file, or null when the picker was cancelled. Opening returns
		// the first chosen file, and FirstOrDefault gives null for an empty selection.
		return save
			? await storage.SaveFilePickerAsync(new FilePickerSaveOptions
			{
				Title = title,
				SuggestedFileName = "selrevia-profiles." + ProfileArchiveExtension,
				DefaultExtension = ProfileArchiveExtension,
				FileTypeChoices = [type],
			})
			: (await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, FileTypeFilter = [type] })).FirstOrDefault();
	}

	/// <summary>
	/// The information, error, compact and highlighted notifications all use this method.
	/// Information and error build the same view model.
	/// </summary>
	private Task ShowNotificationAsync(NotificationDialogViewModel viewModel) =>
		ShowAsync(() => new NotificationDialog { DataContext = viewModel });

	/// <summary>
	/// Opens the view on the UI thread and returns the value the dialog was closed with. The dialog is centred on
	/// whole device pixels so its text stays sharp.
	/// </summary>
	/// <param name="createView">Builds the dialog view; runs on the UI thread.</param>
	/// <param name="opened">Receives the session once the dialog is open.</param>
	private static async Task<object?> ShowAsync(Func<Control> createView, Action<DialogSession>? opened = null)
	{
		// When called off the UI thread, the method calls itself again through the dispatcher;
		// that second call then passes this check.
		if (!Dispatcher.UIThread.CheckAccess())
		{
			// The dispatcher returns a task that wraps the inner task, and awaiting it unwraps the
			// dialog's close value.
			return await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(createView, opened));
		}

		// The cast gives the lambda a delegate type, so the Show overload that takes an opened
		// handler is chosen.
		return await DialogHost.Show(createView(), HostIdentifier, (DialogOpenedEventHandler)((_, args) =>
		{
			// The popup positioner is replaced on every opening of a dialog.
			DialogOverlayPopupHost host = args.Session.Host;
			// RenderScaling is read through a delegate each time the dialog is positioned, so the
			// current scale is used. It falls back to 1 when the host has no TopLevel.
			host.PopupPositioner = new PixelSnappedCenteredDialogPopupPositioner(
				() => TopLevel.GetTopLevel(host)?.RenderScaling ?? 1d);
			// The caller gets the session only after the positioner is set.
			opened?.Invoke(args.Session);
		}));
	}
}
