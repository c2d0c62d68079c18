/*
 * Starts the Avalonia app: it loads the markup, takes the main window from the dependency resolver
 * on desktop, and lets a later launch bring that window forward.
 */
using System;
using Autofac;
using Selrevia.App.Help;
using Selrevia.App.Services.Lifetime;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Splat;
using Splat.Autofac;
using Selrevia.App.Views;

namespace Selrevia.App;

public class App : Application
{
	/// <summary>
	/// Must be set before OnFrameworkInitializationCompleted runs, which reads it without a null
	/// check.
	/// </summary>
	internal static IReadonlyDependencyResolver Services { get; set; } = null!;

	/// <summary>
	/// When null, no activation handler is hooked up.
	/// </summary>
	internal static SingleInstanceCoordinator? SingleInstance { get; set; }

	public override void Initialize()
	{
		HelpMarkdownVisuals.Configure();
		AvaloniaXamlLoader.Load(this);
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			// Resolve the main window along with its dependencies
			var mainWindow = Services.GetService<MainWindow>()
				?? throw new System.InvalidOperationException("MainWindow is not registered.");
			desktop.MainWindow = mainWindow;

			// Hook up activation from additional launches
			SingleInstance?.SetActivationHandler(() =>
			{
				// Queues the activation on the UI thread, because the window is changed there.
				Avalonia.Threading.Dispatcher.UIThread.Post(() => ActivateMainWindow(mainWindow));
			});
		}

		base.OnFrameworkInitializationCompleted();
	}

	/// <summary>
	/// Brings the main window to the foreground, restoring it from tray or minimized state.
	/// </summary>
	internal static void ActivateMainWindow(Avalonia.Controls.Window window)
	{
		ArgumentNullException.ThrowIfNull(window);

		// A hidden window is shown first so that the restore and Activate below act on a visible
		// window.
		if (!window.IsVisible)
		{
			window.Show();
		}

		if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
		{
			window.WindowState = Avalonia.Controls.WindowState.Normal;
		}

		window.Activate();
	}
}
