using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// The feedback form: an error report or a suggestion sent to the support website.
/// </summary>
public partial class FeedbackView : UserControl
{
	public FeedbackView()
	{
		InitializeComponent();
	}
}
