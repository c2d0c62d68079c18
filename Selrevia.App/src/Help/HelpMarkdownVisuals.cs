using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Markdown.Avalonia;

namespace Selrevia.App.Help;

/// <summary>
/// Application-wide look of the help text that Markdown.Avalonia renders. Markdown.Avalonia picks its own
/// styles for headings, code and tables from the application theme; its body text is drawn by its own text
/// controls, which the application's TextBlock style does not reach, so this gives it the application's text brush.
/// </summary>
public static class HelpMarkdownVisuals
{
	private static bool _configured;

	/// <summary>
	/// Adds the help markdown style to the application's styles. Call it before the application's XAML loads, so
	/// the styles from App.axaml come after it and can override it; later calls do nothing.
	/// </summary>
	public static void Configure()
	{
		if (_configured || Application.Current is null)
		{
			return;
		}

		_configured = true;
		var style = new Style(selector => selector.OfType<MarkdownScrollViewer>());
		style.Setters.Add(new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension("SelreviaPrimaryTextBrush")));
		Application.Current.Styles.Add(style);
	}
}
