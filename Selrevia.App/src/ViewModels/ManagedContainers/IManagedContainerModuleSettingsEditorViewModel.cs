#pragma warning disable SA1402
#pragma warning disable SA1400
#pragma warning disable S2326

using System.ComponentModel;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveValidation.Extensions;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Owns module-specific editable fields, validation and credential actions.
/// </summary>
public interface IManagedContainerModuleSettingsEditorViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>Gets whether the current inputs are valid.</summary>
    bool CanApply { get; }

    /// <summary>Creates the module-specific operation result after successful validation.</summary>
    ManagedContainerModuleSettingsResult BuildResult();
}
