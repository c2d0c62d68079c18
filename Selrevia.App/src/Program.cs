using Autofac;
using Avalonia;
using Selrevia.App.DI;
using Selrevia.App.Services.Lifetime;
using Selrevia.App.Services.Storage;
using Splat.Autofac;
using Velopack;

namespace Selrevia.App;

/// <summary>
/// The program's start: one instance per data folder, the container, then Avalonia's desktop
/// lifetime.
/// </summary>
internal static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		// Velopack handles its install and update hooks first and returns at once otherwise.
		VelopackApp.Build().Run();

		using SingleInstanceCoordinator? singleInstance = SingleInstanceCoordinator.TryAcquire(AppDataPaths.InstanceLock);
		if (singleInstance is null)
		{
			// Another instance runs for this data folder and was asked to come forward.
			return 0;
		}

		ContainerBuilder builder = new();
		builder.RegisterModule<ServicesModule>();
		builder.RegisterModule<ViewsModule>();
		using IContainer container = builder.Build();
		App.Services = new AutofacDependencyResolver(container);
		App.SingleInstance = singleInstance;
		return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
	}

	/// <summary>Avalonia's configuration; the designer calls it too.</summary>
	public static AppBuilder BuildAvaloniaApp() =>
		AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.LogToTrace();
}
