/*
 * Records one component's current and target version, image and digest, and only an Available
 * component can be selected.
 */
namespace Selrevia.Core.Updates;

public sealed record ComponentUpdateInfo(
    string ComponentId,
    ComponentUpdateAvailability Availability,
    string CurrentVersion,
    string TargetVersion,
    string CurrentImage,
    string TargetImage,
    string CurrentDigest,
    string TargetDigest,
    string Detail)
{
    public bool CanSelect => Availability == ComponentUpdateAvailability.Available;
}
