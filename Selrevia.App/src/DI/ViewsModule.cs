/*
 * Registers the shell as singletons: the factory, the MainViewModel from one call to its Create,
 * and MainWindow, so every resolver shares one view model.
 */
using Autofac;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Storage;
using Selrevia.App.Services.Support;
using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;
using Selrevia.App.ViewModels;
using Selrevia.App.Views;

namespace Selrevia.App.DI;

internal sealed class ViewsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<MainViewModelFactory>()
			.SingleInstance();

		builder.Register(context => context.Resolve<MainViewModelFactory>().Create())
			.SingleInstance();

		// Picks MainWindow's constructor taking only a MainViewModel; resolution throws if none
		// matches.
		builder.RegisterType<MainWindow>()
			   .UsingConstructor([typeof(MainViewModel)])
			   .SingleInstance();
	}
}
