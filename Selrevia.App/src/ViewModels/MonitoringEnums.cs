#pragma warning disable SA1402
#pragma warning disable SA1201

using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.Core.Availability;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;
using ReactiveUI;
using ReactiveValidation;
using ReactiveValidation.Extensions;
using ReactiveValidation.Interfaces;

namespace Selrevia.App.ViewModels;

/// <summary>
/// Determines whether charts show a trend over time or discrete observations.
/// </summary>
public enum MonitoringChartMode
{
    /// <summary>Measured observations over time and a live indicator on the current sample.</summary>
    Graph,

    /// <summary>Comparable discrete observations as bars.</summary>
    Histogram,
}

/// <summary>
/// Identifies the component or host whose metrics are represented on a monitoring tab.
/// </summary>
public enum MonitoringScope
{
    /// <summary>Host counters collected by the local lightweight metrics exporter.</summary>
    Server,

    /// <summary>n8n application and queue metrics.</summary>
    N8n,

    /// <summary>PostgreSQL application metrics.</summary>
    PostgreSql,

    /// <summary>Valkey application metrics.</summary>
    Valkey,

    /// <summary>Playwright container metrics.</summary>
    Playwright,

    /// <summary>Qdrant application metrics.</summary>
    Qdrant,

    /// <summary>Docling application metrics.</summary>
    Docling,

    /// <summary>Gotenberg application metrics.</summary>
    Gotenberg,
}
