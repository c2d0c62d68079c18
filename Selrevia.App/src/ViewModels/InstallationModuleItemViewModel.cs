using ReactiveUI;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;

namespace Selrevia.App.ViewModels;

/// <summary>
/// One optional module of an installation on the management screen: its configuration as it will
/// be applied, and its health as the server last reported it.
/// </summary>
public sealed class InstallationModuleItemViewModel : ViewModelBase
{
	private ManagedContainerModuleConfiguration _configuration;

	/// <summary>Initializes a row for the module of <paramref name="definition"/>.</summary>
	public InstallationModuleItemViewModel(
		ManagedContainerModuleDefinition definition,
		ManagedContainerModuleConfiguration configuration,
		string status,
		ILocalizationService localization)
	{
		Definition = definition;
		_configuration = configuration;
		Status = status;
		Name = definition.DisplayNameKey is { } name ? localization[name] : definition.ModuleId;
		Description = definition.DescriptionKey is { } description ? localization[description] : string.Empty;
	}

	public ManagedContainerModuleDefinition Definition { get; }

	public string Name { get; }

	public string Description { get; }

	/// <summary>Gets the module's health text.</summary>
	public string Status { get; }

	/// <summary>Gets or sets the configuration the next apply sends.</summary>
	public ManagedContainerModuleConfiguration Configuration
	{
		get => _configuration;
		set
		{
			this.RaiseAndSetIfChanged(ref _configuration, value);
			this.RaisePropertyChanged(nameof(IsEnabled));
		}
	}

	/// <summary>Gets or sets whether the module is added (true) or removed by the next apply.</summary>
	public bool IsEnabled
	{
		get => Configuration.Enabled;
		set => Configuration = Configuration with { Enabled = value };
	}
}
