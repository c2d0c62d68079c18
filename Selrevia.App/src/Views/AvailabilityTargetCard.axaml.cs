/*
 * Avalonia user control whose constructor builds its visual tree from the paired markup.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views;

public partial class AvailabilityTargetCard : UserControl
{
	public AvailabilityTargetCard()
	{
		InitializeComponent();
	}
}
