namespace Selrevia.App.Services.Storage;

using System;
using System.Linq;

public sealed class BackupStorageProfileInUseException : Exception
{
	internal BackupStorageProfileInUseException(
		System.Collections.Generic.IReadOnlyList<ManagedInstallation> installations)
		: base("The backup storage profile is used by managed installations.")
	{
		this.Installations = installations;
	}

	public System.Collections.Generic.IReadOnlyList<ManagedInstallation> Installations { get; }
}

internal static class BackupStorageProfileDeletionGuard
{
	/// <summary>
	/// Throws when any managed installation still points at the profile, so deleting it cannot
	/// leave dangling references.
	/// Blocks deletion while any managed installation's BackupProfileId equals profileId (ordinal).
	/// The exception lists them by domain, case-insensitively in the current culture, then by
	/// endpoint ordinally, giving a deterministic order.
	/// </summary>
	internal static void EnsureCanDelete(AppSettings settings, string profileId)
	{
		var installations = settings.ManagedInstallations
			.Where(installation => installation.BackupProfileId == profileId)
			.OrderBy(installation => installation.Domain, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(installation => installation.Endpoint, StringComparer.Ordinal)
			.ToArray();
		if (installations.Length > 0)
		{
			throw new BackupStorageProfileInUseException(installations);
		}
	}
}
