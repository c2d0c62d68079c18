/*
 * Immutable records describing a managed container service: its image update policy, networks and
 * internal ports, plus optional supporting images or companion services, each carrying its own
 * image policy.
 */
using System.Collections.Generic;

namespace Selrevia.Core.Containers;

/// <summary>
/// By default major-version updates are off, and no version prefix or primary-version matching
/// applies.
/// </summary>
public sealed record ManagedContainerImagePolicy(
    string Reference,
    bool AllowMajorVersionUpdate = false,
    string? SupportedVersionPrefix = null,
    bool MatchPrimaryVersion = false);

public sealed record ManagedContainerSupportingImage(
    string Role,
    ManagedContainerImagePolicy Image);

public sealed record ManagedContainerSupportingServiceDefinition(
    string Role,
    string ServiceName,
    ManagedContainerImagePolicy Image,
    IReadOnlyList<string> Networks,
    IReadOnlyList<int> InternalPorts,
    ManagedContainerResourceLimits Resources,
    IReadOnlyList<ManagedContainerHealthCheckDefinition> HealthChecks,
    ManagedContainerHostAccess HostAccess = ManagedContainerHostAccess.None);

/// <summary>
/// Supporting lists default to null rather than empty, so readers must handle null; resource
/// customization is allowed by default, extra environment variables are not.
/// </summary>
public sealed record ManagedContainerRuntimeDefinition(
    string ServiceName,
    ManagedContainerImagePolicy Image,
    IReadOnlyList<string> Networks,
    IReadOnlyList<int> InternalPorts,
    bool AllowAdditionalEnvironmentVariables = false,
    bool AllowResourceCustomization = true,
    IReadOnlyList<ManagedContainerSupportingImage>? SupportingImages = null,
    IReadOnlyList<ManagedContainerSupportingServiceDefinition>? SupportingServices = null);
