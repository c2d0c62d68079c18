/*
 * Loads an installation's backup settings from the prompt into editable fields. Every edit goes
 * through Set, so Result, CanApply and the validation message change along with it. Validate
 * checks the profile first, then the first-run time, then the retention, and returns the first
 * failing message key. It builds a result only when all three pass. The schedule is read as a copy
 * count and a first-run time, and BackupSchedulePolicy.Create rebuilds it on apply. Nothing is
 * cached: each read of Result or ValidationMessage runs Validate again.
 */
using System.Globalization;
using ReactiveUI;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Edits an installation's backup: storage profile, how many backups a day from which time, and
/// how long they are kept. The schedule is built by <see cref="BackupSchedulePolicy"/> and the
/// retention checked by <see cref="BackupRetentionPolicy"/>, so a result is one Core accepts.
/// </summary>
public sealed class BackupModuleSettingsDialogViewModel : ReactiveObject
{
	private readonly ILocalizationService _localization;
	private IBackupStorageProfile? _selectedProfile;
	private int _copiesPerDay;
	private string _firstRun;
	private decimal? _allCopiesForDays;
	private decimal? _dailyDays;
	private decimal? _monthlyMonths;

	/// <summary>Initializes the dialog with the installation's current settings.</summary>
	public BackupModuleSettingsDialogViewModel(BackupModuleSettingsPrompt prompt, ILocalizationService localization)
	{
		_localization = localization;
		Profiles = prompt.Profiles;
		// When the saved id matches no profile, nothing is selected and Validate asks for a
		// profile until one is chosen.
		_selectedProfile = prompt.Profiles.FirstOrDefault(profile => profile.Id == prompt.SelectedProfileId);
		int copies = BackupSchedulePolicy.Parse(prompt.Schedule).Count;
		// A count that IsSupportedFrequency refuses falls back to one copy a day, which keeps the
		// selection among CopiesPerDayOptions.
		_copiesPerDay = BackupSchedulePolicy.IsSupportedFrequency(copies) ? copies : 1;
		// The time is shown as two-digit hours and minutes, for example 2:30 becomes "02:30". When
		// no first run can be read, the field starts empty and Validate refuses it until it is
		// filled.
		_firstRun = BackupSchedulePolicy.TryGetFirstRun(prompt.Schedule, out TimeSpan firstRun) ? firstRun.ToString("hh\\:mm", CultureInfo.InvariantCulture) : string.Empty;
		_allCopiesForDays = prompt.Retention.AllCopiesForDays;
		_dailyDays = prompt.Retention.Daily;
		_monthlyMonths = prompt.Retention.Monthly;
		TimezoneHint = string.Format(CultureInfo.CurrentCulture, localization["BackupSettingsTimezone"], prompt.Timezone);
	}

	public string Title => _localization["ManagementBackupSettings"];

	public string ProfileLabel => _localization["BackupSettingsProfileLabel"];

	public string CopiesPerDayLabel => _localization["BackupSettingsCopiesPerDayLabel"];

	public string FirstRunLabel => _localization["BackupSettingsFirstRunLabel"];

	public string TimezoneHint { get; }

	public string AllCopiesLabel => _localization["BackupSettingsAllCopiesLabel"];

	public string DailyLabel => _localization["BackupSettingsDailyLabel"];

	public string MonthlyLabel => _localization["BackupSettingsMonthlyLabel"];

	public string ApplyButtonText => _localization["CommonApply"];

	public string CancelButtonText => _localization["CommonCancel"];

	public IReadOnlyList<IBackupStorageProfile> Profiles { get; }

	public IReadOnlyList<int> CopiesPerDayOptions => BackupSchedulePolicy.SupportedCopiesPerDay;

	public IBackupStorageProfile? SelectedProfile
	{
		get => _selectedProfile;
		set => Set(ref _selectedProfile, value);
	}

	public int CopiesPerDay
	{
		get => _copiesPerDay;
		set => Set(ref _copiesPerDay, value);
	}

	/// <summary>Gets or sets the time of the first backup of a day as HH:mm.</summary>
	public string FirstRun
	{
		get => _firstRun;
		set => Set(ref _firstRun, value);
	}

	public decimal? AllCopiesForDays
	{
		get => _allCopiesForDays;
		set => Set(ref _allCopiesForDays, value);
	}

	public decimal? DailyDays
	{
		get => _dailyDays;
		set => Set(ref _dailyDays, value);
	}

	public decimal? MonthlyMonths
	{
		get => _monthlyMonths;
		set => Set(ref _monthlyMonths, value);
	}

	/// <summary>Gets the settings to close with; null while an input is missing or invalid.</summary>
	public BackupModuleSettingsResult? Result => Validate().Result;

	public bool CanApply => Result is not null;

	public string? ValidationMessage => Validate().MessageKey is { } key ? _localization[key] : null;

	public bool HasValidationMessage => ValidationMessage is not null;

	private (BackupModuleSettingsResult? Result, string? MessageKey) Validate()
	{
		if (SelectedProfile is not { } profile)
		{
			return (null, "BackupSettingsProfileRequired");
		}

		// After trimming, the text must parse as hours and minutes, and the resulting span must be
		// less than one full day.
		if (!TimeSpan.TryParseExact(FirstRun.Trim(), "h\\:mm", CultureInfo.InvariantCulture, out TimeSpan firstRun)
			|| firstRun >= TimeSpan.FromDays(1))
		{
			return (null, "BackupSettingsTimeInvalid");
		}

		// An empty retention box becomes -1 before BackupRetentionPolicy.IsValid checks it against
		// the current schema version. The int cast truncates, so 7.9 becomes 7.
		var retention = new BackupRetention((int)(AllCopiesForDays ?? -1), (int)(DailyDays ?? -1), (int)(MonthlyMonths ?? -1));
		return BackupRetentionPolicy.IsValid(retention, InstallationConfiguration.CurrentSchemaVersion)
			? (new BackupModuleSettingsResult(profile.Id, BackupSchedulePolicy.Create(firstRun, CopiesPerDay), retention), null)
			: (null, "BackupSettingsRetentionInvalid");
	}

	/// <summary>
	/// After the edited property, every derived property is raised as well, because they are
	/// computed from all fields and a bound view would otherwise show stale values.
	/// </summary>
	private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
	{
		this.RaiseAndSetIfChanged(ref field, value, name);
		this.RaisePropertyChanged(nameof(Result));
		this.RaisePropertyChanged(nameof(CanApply));
		this.RaisePropertyChanged(nameof(ValidationMessage));
		this.RaisePropertyChanged(nameof(HasValidationMessage));
	}
}
