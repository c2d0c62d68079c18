namespace Selrevia.Core.Deployment;

/// <summary>Minimum server resources required for a deployment selection.</summary>
public sealed record ServerResourceRequirement(int LogicalCpu, long MemoryMib, long DiskAvailableMib);
