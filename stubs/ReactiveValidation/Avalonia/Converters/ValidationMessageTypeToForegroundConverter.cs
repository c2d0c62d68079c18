// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ReactiveValidation.Avalonia.Converters;

/// <summary>
/// Converts a <see cref="ValidationMessageType"/> to the brush its text is drawn with: the application resource
/// <c>SystemControlErrorTextForegroundBrush</c> or <c>SystemControlWarningTextForegroundBrush</c> (the theme defines
/// the latter), with red or orange when the resource is missing.
/// </summary>
public sealed class ValidationMessageTypeToForegroundConverter : IValueConverter
{
	/// <inheritdoc />
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not ValidationMessageType type)
		{
			return BindingOperations.DoNothing;
		}

		var (key, fallback) = type == ValidationMessageType.Warning
			? ("SystemControlWarningTextForegroundBrush", Brushes.Orange)
			: ("SystemControlErrorTextForegroundBrush", Brushes.Red);
		var application = Application.Current;
		return application is not null
			&& application.TryGetResource(key, application.ActualThemeVariant, out var resource)
			&& resource is IBrush brush
				? brush
				: fallback;
	}

	/// <inheritdoc />
	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		BindingOperations.DoNothing;
}
