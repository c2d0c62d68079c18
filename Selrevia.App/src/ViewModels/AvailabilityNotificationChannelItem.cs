/*
 * Records pairing notification providers and SMTP security modes with display names, and a channel
 * with its display text and icons.
 */
using Material.Icons;
using Selrevia.Core.Availability;

namespace Selrevia.App.ViewModels;

public sealed record AvailabilityNotificationProviderOption(
	AvailabilityNotificationProvider Provider,
	string Name);

public sealed record AvailabilitySmtpSecurityOption(
	AvailabilitySmtpSecurity Security,
	string Name);

public sealed record AvailabilityNotificationChannelItem(
	AvailabilityNotificationChannel Channel,
	string ProviderName,
	string Summary,
	string State,
	MaterialIconKind Icon,
	MaterialIconKind StateIcon)
{
	/// <summary>
	/// Both flags read Channel.Enabled directly, so they always stay opposite.
	/// </summary>
	public bool IsEnabled => Channel.Enabled;

	public bool IsDisabled => !Channel.Enabled;
}
