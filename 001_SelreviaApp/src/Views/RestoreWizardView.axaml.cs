using System.Buffers.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Selrevia.App.Services.Ssh;

namespace Selrevia.App.Views;

public partial class RestoreWizardView : UserControl
{
	public RestoreWizardView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Loads the paired XAML markup; named elements and bindings exist only afterwards.
	/// </summary>
	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
