/*
 * Holds the password fields, error text and busy flag the archive dialog binds to, and runs the
 * Run command against IProfileArchiveService. Run checks the password locally, asks the injected
 * picker for a file, then hands that file to ExportAsync or ImportAsync and passes the result
 * object they return to the close callback. Disposing the file and clearing the busy flag happen
 * in a finally block, so both occur whether the attempt succeeds or fails.
 */
using System.Globalization;
using Avalonia.Platform.Storage;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Exports every profile to, or imports them from, a password-protected archive file that the user picks. A
/// failure stays in the dialog as a message, so the user can correct the password and try again; success closes
/// the dialog with a <see cref="ProfileArchiveExportDialogResult"/> or <see cref="ProfileArchiveImportDialogResult"/>.
/// </summary>
public sealed partial class ProfileArchiveDialogViewModel : ReactiveObject
{
	private readonly ILocalizationService _localization;
	private readonly IProfileArchiveService _archive;
	private readonly Func<Task<IStorageFile?>> _pickFile;
	private readonly Action<object> _close;
	private string _password = string.Empty;
	private string _passwordConfirmation = string.Empty;
	private string _error = string.Empty;
	private bool _isBusy;

	internal ProfileArchiveDialogViewModel(
		bool isExport,
		ILocalizationService localization,
		IProfileArchiveService archive,
		Func<Task<IStorageFile?>> pickFile,
		Action<object> close)
	{
		IsExport = isExport;
		_localization = localization;
		_archive = archive;
		_pickFile = pickFile;
		_close = close;
		// These counts are used only for the description; ExportAsync reads the summary again at
		// export time for its result.
		ProfileArchiveSummary summary = archive.GetExportSummary();
		// The export text takes three format arguments in this order: server, S3 and SFTP profile
		// counts. Import uses a fixed text.
		Description = isExport
			? string.Format(CultureInfo.CurrentCulture, localization["ProfileArchiveExportDescription"], summary.ServerProfiles, summary.S3StorageProfiles, summary.SftpStorageProfiles)
			: localization["ProfileArchiveImportDescription"];
	}

	public bool IsExport { get; }

	public string Title => _localization[IsExport ? "ProfileArchiveExportTitle" : "ProfileArchiveImportTitle"];

	public string Description { get; }

	public string PasswordLabel => _localization["ProfileArchivePassword"];

	public string PasswordConfirmationLabel => _localization["ProfileArchivePasswordConfirmation"];

	public string ConfirmButtonText => _localization[IsExport ? "ProfileArchiveExportButton" : "ProfileArchiveImportButton"];

	public string CancelButtonText => _localization["CommonCancel"];

	public string Password
	{
		get => _password;
		set => this.RaiseAndSetIfChanged(ref _password, value);
	}

	public string PasswordConfirmation
	{
		get => _passwordConfirmation;
		set => this.RaiseAndSetIfChanged(ref _passwordConfirmation, value);
	}

	/// <summary>Gets why the last attempt failed; empty when none did.</summary>
	public string Error
	{
		get => _error;
		private set
		{
			this.RaiseAndSetIfChanged(ref _error, value);
			// HasError is computed from Error, so its change notification has to be raised by
			// hand.
			this.RaisePropertyChanged(nameof(HasError));
		}
	}

	public bool HasError => Error.Length > 0;

	public bool IsBusy
	{
		get => _isBusy;
		private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
	}

	/// <summary>Checks the password, asks for the file, then exports or imports.</summary>
	[ReactiveCommand]
	private async Task Run()
	{
		// An empty password is refused in both modes, but the confirmation must match only on
		// export. The empty case decides the message, so an empty password with a different
		// confirmation shows the required text, not the mismatch.
		if (Password.Length == 0 || (IsExport && Password != PasswordConfirmation))
		{
			Error = _localization[Password.Length == 0 ? "ProfileArchivePasswordRequired" : "ProfileArchivePasswordMismatch"];
			return;
		}

		// A null file means the picker was dismissed; the dialog stays open and Error is left
		// unchanged.
		if (await _pickFile() is not { } file)
		{
			return;
		}

		// The local path is preferred for the result, and the file name is used when the storage
		// provider gives no local path.
		string path = file.TryGetLocalPath() ?? file.Name;
		IsBusy = true;
		// Clears any message from an earlier attempt before the new one starts.
		Error = string.Empty;
		try
		{
			// _close runs only when the export or import returns normally; any exception skips it
			// and keeps the dialog open.
			_close(IsExport ? await ExportAsync(file, path) : await ImportAsync(file, path));
		}
		catch (ProfileArchiveException exception)
		{
			// The key is built from the failure value, so Persistence looks up
			// ProfileArchiveFailurePersistence.
			Error = _localization["ProfileArchiveFailure" + exception.Failure];
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// File system errors get the same text as a Persistence failure. Other exception types
			// are not caught here.
			Error = _localization["ProfileArchiveFailure" + ProfileArchiveFailure.Persistence];
		}
		finally
		{
			file.Dispose();
			IsBusy = false;
		}
	}

	/// <summary>Writes the archive to memory first, so a failed export leaves no partial file.</summary>
	private async Task<object> ExportAsync(IStorageFile file, string path)
	{
		ProfileArchiveSummary summary = _archive.GetExportSummary();
		using MemoryStream archive = new();
		await _archive.ExportAsync(archive, Password);
		await using (Stream output = await file.OpenWriteAsync())
		{
			// Rewinds the stream after writing; otherwise CopyToAsync would start at the end and
			// copy nothing.
			archive.Position = 0;
			await archive.CopyToAsync(output);
		}

		return new ProfileArchiveExportDialogResult(path, summary.ServerProfiles, summary.S3StorageProfiles, summary.SftpStorageProfiles);
	}

	private async Task<object> ImportAsync(IStorageFile file, string path)
	{
		await using Stream input = await file.OpenReadAsync();
		ProfileArchiveImportResult result = await _archive.ImportAsync(input, Password);
		ProfileArchiveSummary imported = result.Imported;
		// The last value counts imported profiles that were neither new nor updated. For example,
		// 5 imported with 2 new and 1 updated gives 2.
		return new ProfileArchiveImportDialogResult(
			path,
			imported.ServerProfiles,
			imported.S3StorageProfiles,
			imported.SftpStorageProfiles,
			result.NewProfiles,
			result.UpdatedProfiles,
			imported.Total - result.NewProfiles - result.UpdatedProfiles);
	}
}
