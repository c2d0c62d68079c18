namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// View model for a modal SSH host-key onboarding confirmation.
/// </summary>
/// <param name="Title">The dialog title.</param>
/// <param name="AddressLabel">Label describing the destination value.</param>
/// <param name="Address">The destination being approved.</param>
/// <param name="KeyTypeLabel">Label describing the SSH key type.</param>
/// <param name="KeyType">The observed SSH key type.</param>
/// <param name="FingerprintLabel">Label describing the observed fingerprint.</param>
/// <param name="Fingerprint">The observed SSH fingerprint.</param>
/// <param name="Explanation">Short risk and action explanation.</param>
/// <param name="ConfirmButtonText">Confirmation action text.</param>
/// <param name="CancelButtonText">Rejection action text.</param>
public sealed record HostFingerprintDialogViewModel(
	string Title,
	string AddressLabel,
	string Address,
	string KeyTypeLabel,
	string KeyType,
	string FingerprintLabel,
	string Fingerprint,
	string Explanation,
	string ConfirmButtonText,
	string CancelButtonText)
{
	/// <summary>
	/// Gets the dialog result returned by the explicit confirmation action.
	/// </summary>
	public bool ConfirmResult => true;

	/// <summary>
	/// Gets the dialog result returned by rejection or dismissal.
	/// </summary>
	public bool CancelResult => false;
}
