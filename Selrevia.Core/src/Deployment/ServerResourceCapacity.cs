/*
 * Record of a server's logical CPUs, plus memory and disk sizes in MiB.
 */
namespace Selrevia.Core.Deployment;

public sealed record ServerResourceCapacity(
    int LogicalCpu,
    long MemoryTotalMib,
    long DiskAvailableMib,
    long DiskTotalMib
);
