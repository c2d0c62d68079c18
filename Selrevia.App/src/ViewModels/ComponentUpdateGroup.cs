namespace Selrevia.App.ViewModels;

using System.Collections.Generic;
using Selrevia.Core.Updates;

/// <summary>
/// Carries one grouped update row: the summary component plus
/// every underlying component it covers.
/// </summary>
internal sealed record ComponentUpdateGroup(ComponentUpdateInfo Summary, IReadOnlyList<ComponentUpdateInfo> Members);
