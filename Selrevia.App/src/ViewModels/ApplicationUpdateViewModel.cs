/*
 * Takes the application through check, download and apply on the update service. _update and
 * _isDownloaded record how far it has got, and IsBusy stops one step from starting while another
 * runs. Each async step sets IsBusy, shows a localized status and clears IsBusy in finally. A
 * failure in either async step only shows the failed status.
 */
namespace Selrevia.App.ViewModels;

using System;
using System.Globalization;
using System.Threading.Tasks;

using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Updates;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// Checks for a newer release, downloads it with progress and applies it with a restart. Where the
/// deployment cannot update itself, it only says so.
/// </summary>
public sealed partial class ApplicationUpdateViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;
	private readonly IApplicationUpdateService _updates;
	private ApplicationUpdate? _update;
	private bool _isDownloaded;
	private bool _isBusy;
	private int _progress;
	private string _status;

	internal ApplicationUpdateViewModel(ILocalizationService localization, IApplicationUpdateService updates)
	{
		_localization = localization;
		_updates = updates;
		// When updates are not supported, CanCheck stays false, so no release is ever found and
		// Download and Apply can never start.
		_status = localization[updates.IsSupported ? "ApplicationUpdateIdle" : "ApplicationUpdateNotSupported"];
	}

	public string Title => _localization["ApplicationUpdateTitle"];

	public string CheckText => _localization["ApplicationUpdateCheck"];

	public string DownloadText => _localization["ApplicationUpdateDownload"];

	public string ApplyText => _localization["ApplicationUpdateApply"];

	public string CloseText => _localization["CommonClose"];

	public bool IsSupported => _updates.IsSupported;

	public string Status
	{
		get => _status;
		private set => this.RaiseAndSetIfChanged(ref _status, value);
	}

	public int Progress
	{
		get => _progress;
		private set => this.RaiseAndSetIfChanged(ref _progress, value);
	}

	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isBusy, value);
			// The Can* values are computed from IsBusy, so bound buttons only update if their
			// changes are raised here.
			RaiseCommandStates();
		}
	}

	/// <summary>Gets the newer release found by the last check.</summary>
	public ApplicationUpdate? AvailableUpdate => _update;

	public bool CanCheck => IsSupported && !IsBusy;

	public bool CanDownload => _update is not null && !_isDownloaded && !IsBusy;

	public bool CanApply => _update is not null && _isDownloaded && !IsBusy;

	/// <summary>
	/// Looks for a newer release; returns whether one was found.
	/// </summary>
	public async Task<bool> CheckAsync()
	{
		if (!CanCheck)
		{
			return false;
		}

		IsBusy = true;
		Status = _localization["ApplicationUpdateChecking"];
		try
		{
			// If this call throws, _update keeps the release from the previous check, and the
			// return value reflects that release.
			_update = await _updates.CheckAsync();
			// A new check resets the flag, so a release found after an earlier download has to be
			// downloaded again before CanApply turns true.
			_isDownloaded = false;
			Status = _update is null
				? _localization["ApplicationUpdateUpToDate"]
				: string.Format(CultureInfo.CurrentCulture, _localization["ApplicationUpdateAvailable"], _update.Version);
		}
		catch (Exception)
		{
			Status = _localization["ApplicationUpdateFailed"];
		}
		finally
		{
			IsBusy = false;
		}

		return _update is not null;
	}

	[ReactiveCommand]
	private Task Check() => CheckAsync();

	[ReactiveCommand]
	private async Task Download()
	{
		if (!CanDownload || _update is null)
		{
			return;
		}

		IsBusy = true;
		Progress = 0;
		Status = _localization["ApplicationUpdateDownloading"];
		try
		{
			// The Progress<int> callback feeds each reported value straight into Progress, which
			// then raises its own change.
			await _updates.DownloadAsync(_update, new Progress<int>(value => Progress = value));
			_isDownloaded = true;
			Status = _localization["ApplicationUpdateReady"];
		}
		catch (Exception)
		{
			Status = _localization["ApplicationUpdateFailed"];
		}
		finally
		{
			IsBusy = false;
		}
	}

	[ReactiveCommand]
	private void Apply()
	{
		if (CanApply && _update is not null)
		{
			// Apply only reaches the service once a check has found a release and its download has
			// finished.
			_updates.ApplyAndRestart(_update);
		}
	}

	private void RaiseCommandStates()
	{
		this.RaisePropertyChanged(nameof(CanCheck));
		this.RaisePropertyChanged(nameof(CanDownload));
		this.RaisePropertyChanged(nameof(CanApply));
		this.RaisePropertyChanged(nameof(AvailableUpdate));
	}
}
