namespace Selrevia.App.ViewModels;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>One optional module of the module catalog that the installation wizard can switch on.</summary>
public sealed partial class InstallationComponentOption(string moduleId, string title, string description) : ReactiveObject
{
	[Reactive]
	private bool _isSelected;

	/// <summary>Gets the catalog id of the module.</summary>
	public string ModuleId { get; } = moduleId;

	public string Title { get; } = title;

	public string Description { get; } = description;
}
