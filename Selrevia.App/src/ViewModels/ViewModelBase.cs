using ReactiveUI;

namespace Selrevia.App.ViewModels;

/// <summary>
/// Base of the view models: ReactiveUI's change notification.
/// </summary>
public abstract class ViewModelBase : ReactiveObject
{
}
