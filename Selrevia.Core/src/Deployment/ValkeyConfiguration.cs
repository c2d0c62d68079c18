/*
 * Holds the Valkey worker settings with fixed bounds on worker count and concurrency, plus a
 * Disabled default that deserialization uses for version 1 documents without a Valkey section.
 */
namespace Selrevia.Core.Deployment;

public sealed record ValkeyConfiguration(
    bool Enabled,
    int WorkerCount,
    int WorkerConcurrency,
    bool Suspended = false)
{
    public const int MinimumWorkerCount = 1;
    public const int MaximumWorkerCount = 8;
    public const int MinimumWorkerConcurrency = 1;
    public const int MaximumWorkerConcurrency = 50;
    public static ValkeyConfiguration Disabled { get; } = new(
        Enabled: false,
        WorkerCount: MinimumWorkerCount,
        WorkerConcurrency: 5,
        Suspended: false);
}
