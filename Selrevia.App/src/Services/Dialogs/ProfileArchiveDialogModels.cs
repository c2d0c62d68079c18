/*
 * Result and prompt records for the dialogs that export and import profile archives.
 */
namespace Selrevia.App.Services.Dialogs;

public sealed record ProfileArchiveExportDialogResult(
	string? FilePath,
	int ServerProfiles,
	int S3Profiles,
	int SftpProfiles)
{
	/// <summary>
	/// Counts only the three profile kinds; the new, updated and skipped counts on the import
	/// result are not part of it.
	/// </summary>
	public int Total => ServerProfiles + S3Profiles + SftpProfiles;
}

public sealed record ProfileArchiveImportDialogResult(
	string? FilePath,
	int ServerProfiles,
	int S3Profiles,
	int SftpProfiles,
	int NewProfiles,
	int UpdatedProfiles,
	int SkippedProfiles)
{
	public int Total => ServerProfiles + S3Profiles + SftpProfiles;
}

public sealed record ProfileArchiveSuccessPrompt(
	string Title,
	string Message,
	string FilePath,
	IReadOnlyList<string> Details,
	string FilePathLabel,
	string CopyPathAccessibleName,
	string OpenFolderButtonText,
	string CloseButtonText);
