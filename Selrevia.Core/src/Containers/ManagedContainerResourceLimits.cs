/*
 * Resource caps for one container, where JSON deserialization rejects input lacking the CPU
 * percent.
 */
using System.Text.Json.Serialization;

namespace Selrevia.Core.Containers;

public sealed record ManagedContainerResourceLimits(
    [property: JsonRequired]
    int CpuLimitPercent,
    long MemoryMib,
    long SharedMemoryMib);
