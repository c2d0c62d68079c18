namespace Selrevia.App.Services.Lifetime;

/// <summary>
/// The environment the application runs in; it names the folder under the user's local
/// application data that holds settings and the instance lock.
/// </summary>
internal sealed record ApplicationEnvironmentProfile(string DataDirectoryName)
{
	public static ApplicationEnvironmentProfile Current { get; } = new("Selrevia");
}
