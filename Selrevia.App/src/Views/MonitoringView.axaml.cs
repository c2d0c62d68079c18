/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views;

public partial class MonitoringView : UserControl
{
    /// <summary>
    /// Loads that markup, so its controls exist after construction.
    /// </summary>
    public MonitoringView() => InitializeComponent();
}
