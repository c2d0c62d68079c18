using System.Security.Cryptography;

namespace Selrevia.App.ViewModels;

/// <summary>
/// Creates backup repository passwords for the storage profile editors.
/// </summary>
internal static class RepositoryPasswordGenerator
{
	private const int Length = 32;
	private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

	/// <summary>Returns 32 letters and digits from the cryptographic random generator (about 190 bits).</summary>
	public static string Create() => RandomNumberGenerator.GetString(Characters, Length);
}
