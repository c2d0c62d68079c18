using ktsu.Semantics.Strings;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;
using ReactiveUI;
using ReactiveValidation.Extensions;

namespace Selrevia.App.ViewModels;

/// <summary>
/// Displays one installation operation's completed and active phases.
/// </summary>
public enum InstallationPhaseState
{
    /// <summary>A phase that has not been observed yet.</summary>
    Pending,

    /// <summary>A phase that is currently being reported by the deployment service.</summary>
    Running,

    /// <summary>A successful phase.</summary>
    Completed,

    /// <summary>A failed phase.</summary>
    Failed,

    /// <summary>A cancelled phase.</summary>
    Cancelled,
}
