using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Selrevia.App;

/// <summary>
/// Shows a view model through the view of the same name: Selrevia.App.ViewModels.XyzViewModel is
/// shown by Selrevia.App.Views.XyzView.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
	public Control? Build(object? data)
	{
		if (data is null)
		{
			return null;
		}

		string name = data.GetType().FullName!.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal);
		name = name[..^"ViewModel".Length] + "View";
		Type? type = typeof(ViewLocator).Assembly.GetType(name);
		return type is null
			? new TextBlock { Text = "Not found: " + name }
			: (Control)Activator.CreateInstance(type)!;
	}

	public bool Match(object? data) =>
		data is not null
		&& data.GetType().Assembly == typeof(ViewLocator).Assembly
		&& data.GetType().Name.EndsWith("ViewModel", StringComparison.Ordinal);
}
