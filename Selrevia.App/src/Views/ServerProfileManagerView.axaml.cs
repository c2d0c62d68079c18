/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views;

public partial class ServerProfileManagerView : UserControl
{
	/// <summary>
	/// Builds the child controls from that markup.
	/// </summary>
	public ServerProfileManagerView() => InitializeComponent();
}
