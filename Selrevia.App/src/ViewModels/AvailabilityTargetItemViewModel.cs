namespace Selrevia.App.ViewModels;

using System.Globalization;

using Material.Icons;

using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;

/// <summary>
/// One target card of the availability hub: the last known state of the target in the words and
/// icons the card shows. The hub reports name, address, status, uptime, outages and a failure
/// detail per target; credential expiry, notification health, CPU and network figures are not
/// part of AvailabilityTargetState, so their card elements stay hidden.
/// </summary>
public sealed class AvailabilityTargetItemViewModel
{
	private readonly ILocalizationService _localization;

	internal AvailabilityTargetItemViewModel(AvailabilityTargetState state, ILocalizationService localization)
	{
		State = state;
		_localization = localization;
	}

	/// <summary>Gets the state the card shows.</summary>
	public AvailabilityTargetState State { get; }

	/// <summary>Gets the checked address, shown as the tooltip of the name.</summary>
	public string TargetLabel => State.Url;

	public string TargetDisplayName => State.Name;

	/// <summary>Gets the host part of the checked address (the whole address when it has none).</summary>
	public string TargetHost =>
		Uri.TryCreate(State.Url, UriKind.Absolute, out Uri? uri) && uri.Host.Length > 0 ? uri.Host : State.Url;

	public bool IsUpPresent => State.UpPercent.HasValue;

	public string UpTooltip => _localization["AvailabilityTargetUpTooltip"];

	public string UpPercentDisplay =>
		State.UpPercent is { } percent
			? percent.ToString("0.##", CultureInfo.CurrentCulture) + " %"
			: string.Empty;

	public bool IsDownPresent => State.DownEventCount > 0;

	public string DownTooltip => _localization["AvailabilityTargetDownTooltip"];

	public string DownEventCountDisplay => State.DownEventCount.ToString(CultureInfo.CurrentCulture);

	public bool IsCredentialsPresent => false;

	public string CredentialExpiryTooltip => string.Empty;

	public bool IsCredentialExpiryCritical => false;

	public string CredentialExpiryDisplay => string.Empty;

	public bool HasUnhealthyNotifications => false;

	public string UnhealthyNotificationsTooltip => string.Empty;

	public bool HasCriticalNotifications => false;

	public string UnhealthyNotificationCountDisplay => string.Empty;

	public bool IsCpuUsagePresent => false;

	public string CpuUsageTooltip => string.Empty;

	public string CpuUsageDisplay => string.Empty;

	public bool HasCpuModel => false;

	public string CpuModel => string.Empty;

	public bool HasNetworkSummary => false;

	public string NetworkSummary => string.Empty;

	public bool HasFailureDetail => !string.IsNullOrWhiteSpace(State.FailureDetail);

	public string FailureDetail => State.FailureDetail ?? string.Empty;

	/// <summary>Gets whether the second card row has anything to show.</summary>
	public bool HasCapabilities => HasCpuModel || HasFailureDetail || HasNetworkSummary;

	public bool IsCurrentlyUp => State.Status == AvailabilityTargetStatus.Up;

	public bool IsCurrentlyDown => State.Status == AvailabilityTargetStatus.Down;

	/// <summary>Gets whether the target is not being checked: paused, or in maintenance on the hub.</summary>
	public bool IsPaused => State.Status is AvailabilityTargetStatus.Paused or AvailabilityTargetStatus.Maintenance;

	/// <summary>Gets whether the target has no result yet, or the hub could not tell.</summary>
	public bool IsPending => State.Status is AvailabilityTargetStatus.Pending or AvailabilityTargetStatus.Unknown;

	/// <summary>Gets the status name, with the time of the last check when there was one.</summary>
	public string AvailabilityStatusTooltip
	{
		get
		{
			string status = _localization["AvailabilityTargetStatus" + State.Status];
			return State.LastCheckedAt is { } checkedAt
				? string.Format(
					CultureInfo.CurrentCulture,
					_localization["AvailabilityTargetStatusChecked"],
					status,
					checkedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
				: status;
		}
	}

	public MaterialIconKind AvailabilityStatusIconKind => State.Status switch
	{
		AvailabilityTargetStatus.Up => MaterialIconKind.CheckCircle,
		AvailabilityTargetStatus.Down => MaterialIconKind.CloseCircle,
		AvailabilityTargetStatus.Paused => MaterialIconKind.PauseCircle,
		AvailabilityTargetStatus.Maintenance => MaterialIconKind.Wrench,
		AvailabilityTargetStatus.Pending => MaterialIconKind.ClockOutline,
		_ => MaterialIconKind.HelpCircle,
	};
}
