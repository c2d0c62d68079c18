using Avalonia;
using Avalonia.Styling;
using Selrevia.App.Services.Storage;

namespace Selrevia.App.Services.Theme;

/// <summary>
/// Applies the theme saved in the application settings to the running Avalonia application and
/// saves every change at once.
/// </summary>
internal sealed class ThemeService : IThemeService
{
	private readonly IAppSettingsStore _settingsStore;

	/// <summary>
	/// Applies the saved theme when an Avalonia application is running, and follows its effective
	/// theme, which changes with the system theme while <see cref="AppTheme.System"/> is selected.
	/// </summary>
	public ThemeService(IAppSettingsStore settingsStore)
	{
		_settingsStore = settingsStore;
		CurrentTheme = settingsStore.Current.Theme;
		if (Application.Current is { } application)
		{
			application.RequestedThemeVariant = ToVariant(CurrentTheme);
			application.ActualThemeVariantChanged += (_, _) => ThemeChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <inheritdoc />
	public event EventHandler? ThemeChanged;

	/// <inheritdoc />
	public AppTheme CurrentTheme { get; private set; }

	/// <summary>
	/// Applies and saves <paramref name="theme"/>; choosing the current theme again does nothing.
	/// </summary>
	public void SetTheme(AppTheme theme)
	{
		if (CurrentTheme == theme)
		{
			return;
		}

		CurrentTheme = theme;
		_settingsStore.Update(settings => settings with { Theme = theme });
		if (Application.Current is { } application)
		{
			application.RequestedThemeVariant = ToVariant(theme);
		}

		ThemeChanged?.Invoke(this, EventArgs.Empty);
	}

	private static ThemeVariant ToVariant(AppTheme theme) => theme switch
	{
		AppTheme.Light => ThemeVariant.Light,
		AppTheme.Dark => ThemeVariant.Dark,
		_ => ThemeVariant.Default,
	};
}
