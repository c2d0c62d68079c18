namespace Selrevia.Core.Deployment;

/// <summary>
/// States of one deployment operation; Starting comes first because a new machine starts there.
/// </summary>
public enum DeploymentOperationState
{
    Starting,
    Running,
    Succeeded,
    Failed
}

/// <summary>
/// How a server's capacity compares with what the selected components need.
/// </summary>
public enum ServerResourceFit
{
    Unknown,
    Insufficient,
    Minimum,
    Recommended
}
