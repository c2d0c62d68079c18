using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveValidation;
using ReactiveValidation.Extensions;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Shared part of the module settings editors: the configuration being edited, the optional memory limit in whole
/// GiB, validation messages in the current language, and the apply rule (valid inputs and a configuration that the
/// module's own check accepts).
/// </summary>
public abstract class ManagedContainerModuleSettingsViewModel : ReactiveValidatableObject, IManagedContainerModuleSettingsEditorViewModel
{
	private const long MibPerGib = 1024;
	private readonly long _minimumMemoryMib;
	private readonly long _maximumMemoryMib;
	private decimal? _memoryLimitGib;

	/// <summary>
	/// Initializes the shared editor state. Derived classes call <see cref="StartValidation"/> once their own fields
	/// are set.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="definition">The module definition the configuration belongs to.</param>
	/// <param name="configuration">The module configuration being edited.</param>
	/// <param name="minimumMemoryMib">The smallest memory limit the module accepts; 0 when memory is not editable.</param>
	/// <param name="maximumMemoryMib">The largest memory limit the module accepts; 0 when memory is not editable.</param>
	protected ManagedContainerModuleSettingsViewModel(
		ILocalizationService localization,
		ManagedContainerModuleDefinition definition,
		ManagedContainerModuleConfiguration configuration,
		long minimumMemoryMib = 0,
		long maximumMemoryMib = 0)
	{
		ArgumentNullException.ThrowIfNull(localization);
		ArgumentNullException.ThrowIfNull(definition);
		ArgumentNullException.ThrowIfNull(configuration);
		Localization = localization;
		Definition = definition;
		Configuration = configuration;
		_minimumMemoryMib = minimumMemoryMib;
		_maximumMemoryMib = maximumMemoryMib;
		_memoryLimitGib = configuration.Resources.MemoryMib / (decimal)MibPerGib;
		Localization.CultureChanged += OnCultureChanged;
	}

	/// <summary>Gets the module's display name.</summary>
	public string Title => Definition.DisplayNameKey is { } key ? Localization[key] : Definition.ModuleId;

	/// <summary>Gets whether the memory limit is editable for this module.</summary>
	protected bool HasMemoryLimit => _maximumMemoryMib > 0;

	/// <summary>Gets the memory limit field label.</summary>
	public string MemoryLimitLabel => Localization["ModuleSettingsMemoryLimitLabel"];

	/// <summary>Gets the smallest memory limit in GiB.</summary>
	public decimal MinimumMemoryLimitGib => _minimumMemoryMib / (decimal)MibPerGib;

	/// <summary>Gets the largest memory limit in GiB.</summary>
	public decimal MaximumMemoryLimitGib => _maximumMemoryMib / (decimal)MibPerGib;

	/// <summary>Gets or sets the memory limit in GiB.</summary>
	public decimal? MemoryLimitGib
	{
		get => _memoryLimitGib;
		set => SetInput(ref _memoryLimitGib, value);
	}

	/// <inheritdoc />
	public bool CanApply => AreInputsValid && TryBuildValidConfiguration(out _);

	/// <summary>Gets the application localization service.</summary>
	protected ILocalizationService Localization { get; }

	/// <summary>Gets the module definition.</summary>
	protected ManagedContainerModuleDefinition Definition { get; }

	/// <summary>Gets the configuration the editor was opened with.</summary>
	protected ManagedContainerModuleConfiguration Configuration { get; }

	/// <summary>Gets whether every input passes its validation rules.</summary>
	protected virtual bool AreInputsValid => Validator is { IsValid: true };

	/// <inheritdoc />
	public ManagedContainerModuleSettingsResult BuildResult()
	{
		if (!AreInputsValid || !TryBuildValidConfiguration(out var configuration))
		{
			throw new InvalidOperationException("The module settings are not valid.");
		}

		return new ManagedContainerModuleSettingsResult(configuration, BuildSecrets());
	}

	/// <summary>Stops following language changes.</summary>
	public void Dispose()
	{
		Localization.CultureChanged -= OnCultureChanged;
		DisposeCore();
	}

	/// <summary>Builds the validation rules of the editor's inputs, with messages in the current language.</summary>
	protected abstract IObjectValidator CreateValidator();

	/// <summary>Builds the module configuration from the inputs; only called while the inputs are valid.</summary>
	protected abstract ManagedContainerModuleConfiguration BuildConfiguration();

	/// <summary>Runs the module's own check; throws <see cref="InvalidOperationException"/> for a configuration it refuses.</summary>
	protected abstract void EnsureValid(ManagedContainerModuleConfiguration configuration);

	/// <summary>Builds the secrets the editor changed, or null when it changes none.</summary>
	protected virtual ManagedContainerModuleSecrets? BuildSecrets() => null;

	/// <summary>Releases what a derived editor holds.</summary>
	protected virtual void DisposeCore()
	{
	}

	/// <summary>Refreshes what a derived editor shows after a language change.</summary>
	protected virtual void OnCultureChangedCore()
	{
	}

	/// <summary>Builds the validator; derived constructors call this last.</summary>
	protected void StartValidation()
	{
		Validator = CreateValidator();
		RaiseCanApplyChanged();
	}

	/// <summary>Tells the dialog that <see cref="CanApply"/> may have changed.</summary>
	protected void RaiseCanApplyChanged() => this.RaisePropertyChanged(nameof(CanApply));

	/// <summary>Sets an input and announces the input and <see cref="CanApply"/>.</summary>
	protected void SetInput<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return;
		}

		// The base class revalidates on this change notification, before CanApply is announced.
		this.RaiseAndSetIfChanged(ref field, value, propertyName);
		RaiseCanApplyChanged();
	}

	/// <summary>Adds the rule that keeps the memory limit a whole number of GiB inside the module's range.</summary>
	protected void AddMemoryLimitRule<TViewModel>(ValidationBuilder<TViewModel> builder)
		where TViewModel : ManagedContainerModuleSettingsViewModel
	{
		builder.RuleFor(viewModel => viewModel.MemoryLimitGib)
			.Must(IsMemoryLimitValid)
			.WithMessage(Format("ModuleSettingsMemoryLimitInvalid", MinimumMemoryLimitGib, MaximumMemoryLimitGib));
	}

	/// <summary>Gets the configured resources with the edited memory limit, or unchanged when memory is not editable.</summary>
	protected ManagedContainerResourceLimits BuildResources() => HasMemoryLimit && MemoryLimitGib is { } gib
		? Configuration.Resources with { MemoryMib = (long)gib * MibPerGib }
		: Configuration.Resources;

	/// <summary>Gets a setting's configured value, or the definition's default when the configuration omits it.</summary>
	protected string? GetSettingValue(string key) =>
		Configuration.Settings.FirstOrDefault(setting => setting.Key == key)?.Value
		?? Definition.Settings.FirstOrDefault(setting => setting.Key == key)?.DefaultValue;

	/// <summary>Gets the configured settings with one plain value replaced in place, or appended when it was absent.</summary>
	protected IReadOnlyList<ManagedContainerSettingValue> WithSetting(string key, string value)
	{
		var settings = Configuration.Settings.ToList();
		var replacement = new ManagedContainerSettingValue(key, value, false);
		int index = settings.FindIndex(setting => setting.Key == key);
		if (index < 0)
		{
			settings.Add(replacement);
		}
		else
		{
			settings[index] = replacement;
		}

		return settings;
	}

	/// <summary>Formats a localized text with the current culture.</summary>
	protected string Format(string key, params object[] arguments) =>
		string.Format(Localization.CurrentCulture, Localization[key], arguments);

	/// <summary>Reads whether a value is a whole number from <paramref name="minimum"/> to <paramref name="maximum"/>.</summary>
	protected static bool IsWholeNumberInRange(decimal? value, decimal minimum, decimal maximum) =>
		value is { } number && number == decimal.Truncate(number) && number >= minimum && number <= maximum;

	private bool IsMemoryLimitValid(decimal? gib) =>
		!HasMemoryLimit || IsWholeNumberInRange(gib, MinimumMemoryLimitGib, MaximumMemoryLimitGib);

	private bool TryBuildValidConfiguration(out ManagedContainerModuleConfiguration configuration)
	{
		try
		{
			configuration = BuildConfiguration();
			EnsureValid(configuration);
			return true;
		}
		catch (InvalidOperationException)
		{
			configuration = null!;
			return false;
		}
	}

	private void OnCultureChanged(object? sender, EventArgs e)
	{
		Validator = CreateValidator();
		OnCultureChangedCore();
		// An empty name refreshes every label and CanApply.
		this.RaisePropertyChanged(string.Empty);
	}
}
