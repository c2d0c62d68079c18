/*
 * Defines an Avalonia style set whose styles are loaded from this class's XAML when it is
 * constructed.
 */
using System;
using Avalonia.Markup.Xaml;
namespace ReactiveValidation.Avalonia.Themes
{
    public class FluentTheme : global::Avalonia.Styling.Styles
    {
        public FluentTheme(IServiceProvider sp = null)
        {
            AvaloniaXamlLoader.Load(sp, this);
        }
    }
}
