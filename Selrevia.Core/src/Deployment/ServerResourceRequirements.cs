namespace Selrevia.Core.Deployment;

/// <summary>Minimum and recommended resource requirements for one bundle size.</summary>
public sealed record ServerResourceRequirements(
    ServerResourceRequirement Minimum,
    ServerResourceRequirement Recommended);
