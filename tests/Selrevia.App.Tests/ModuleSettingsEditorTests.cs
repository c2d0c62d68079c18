/*
 * Checks the settings view models of four container modules without any views. Each test sets
 * editor properties and watches CanApply. It then calls BuildResult and passes the configuration
 * back through the module's static helpers to validate it or convert it. KeyLocalization returns
 * every key unchanged, so the editors need no resources.
 */
using System.Globalization;
using System.Windows.Input;
using Selrevia.App.Services.Localization;
using Selrevia.App.ViewModels.Dialogs;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

/// <summary>
/// The module settings editors, built as their factories build them (the factories' views need a running Avalonia
/// application, so the tests use the view models alone).
/// </summary>
public sealed class ModuleSettingsEditorTests
{
	/// <summary>
	/// One stateless instance is shared by all tests, because it only echoes keys.
	/// </summary>
	private static readonly ILocalizationService Localization = new KeyLocalization();

	[Fact]
	public void GotenbergEditorAppliesMemoryInRangeAndRefusesOutOfRange()
	{
		using var editor = new GotenbergModuleSettingsViewModel(Localization, GotenbergManagedContainerModule.Create(true));

		// A whole 4 GiB is accepted and stored in MiB: 4 × 1024 = 4096, checked below.
		editor.MemoryLimitGib = 4;
		Assert.True(editor.CanApply);
		ManagedContainerModuleConfiguration configuration = editor.BuildResult().Configuration;
		GotenbergManagedContainerModule.EnsureValid(configuration);
		Assert.Equal(4096, configuration.Resources.MemoryMib);

		// Both 9 GiB and a fractional 2.5 GiB must leave CanApply false.
		editor.MemoryLimitGib = 9;
		Assert.False(editor.CanApply);
		editor.MemoryLimitGib = 2.5m;
		Assert.False(editor.CanApply);
	}

	[Fact]
	public void QdrantEditorWritesBackupModeAndRefusesMemoryAboveItsRange()
	{
		using var editor = new QdrantModuleSettingsViewModel(Localization, QdrantManagedContainerModule.Create(true), null);

		// Turning scheduled data backup off must survive the round trip through
		// IncludesDataInScheduledBackup.
		editor.IncludeDataInScheduledBackup = false;
		editor.MemoryLimitGib = 2;
		ManagedContainerModuleConfiguration configuration = editor.BuildResult().Configuration;
		Assert.False(QdrantManagedContainerModule.IncludesDataInScheduledBackup(configuration));
		Assert.Equal(2048, configuration.Resources.MemoryMib);

		editor.MemoryLimitGib = 16;
		Assert.False(editor.CanApply);
		// When CanApply is false, BuildResult throws instead of returning a configuration.
		Assert.Throws<InvalidOperationException>(() => editor.BuildResult());
	}

	[Fact]
	public void ValkeyEditorRefusesMoreWorkersThanTheServerCarries()
	{
		// The editor starts from a configuration with 1 worker and is capped at 3 workers. So 3
		// must build, and 4 must be refused below.
		using var editor = new ValkeyModuleSettingsViewModel(
			Localization,
			ValkeyManagedContainerModule.ToManagedConfiguration(new ValkeyConfiguration(true, 1, 5)),
			maximumWorkerCount: 3,
			null);

		editor.WorkerCount = 3;
		ValkeyConfiguration valkey = ValkeyManagedContainerModule.FromManagedConfiguration(editor.BuildResult().Configuration);
		Assert.Equal(new ValkeyConfiguration(true, 3, 5), valkey);

		// The dialog wraps the editor. A worker change in the editor has to raise the dialog's own
		// CanApply notification, and ApplyResult stays null because nothing was applied.
		using var dialog = new ManagedContainerModuleSettingsDialogViewModel(editor, "Apply", "Cancel");
		var changes = new List<string?>();
		dialog.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
		editor.WorkerCount = 4;
		Assert.Contains(nameof(dialog.CanApply), changes);
		Assert.False(dialog.CanApply);
		Assert.Null(dialog.ApplyResult);
	}

	[Fact]
	public void PlaywrightEditorKeepsSecretValuesOutOfTheConfigurationAndRefusesManagedNames()
	{
		// The set already holds a stored secret for STORED_TOKEN, so that variable may be marked
		// secret without a new value typed.
		using var editor = new PlaywrightModuleSettingsViewModel(
			Localization,
			PlaywrightManagedContainerModule.Create(true),
			null,
			null,
			new HashSet<string> { ManagedContainerModuleSecrets.EnvironmentVariableKey("STORED_TOKEN") },
			null);

		ICommand add = editor.AddEnvironmentVariableCommand;
		add.Execute(null);
		add.Execute(null);
		editor.EnvironmentVariables[0].Name = "API_TOKEN";
		editor.EnvironmentVariables[0].IsSecret = true;
		// A secret variable with a name but no value blocks applying.
		Assert.False(editor.CanApply);
		editor.EnvironmentVariables[0].Value = "s3cret";
		editor.EnvironmentVariables[1].Name = "STORED_TOKEN";
		editor.EnvironmentVariables[1].IsSecret = true;
		editor.SharedBrowserContext = true;

		ManagedContainerModuleSettingsResult result = editor.BuildResult();
		PlaywrightManagedContainerModule.EnsureValid(result.Configuration);
		// Every variable in the configuration has a null value; the one typed secret value travels
		// only in Secrets, so exactly one entry is expected.
		Assert.All(result.Configuration.EnvironmentVariables, variable => Assert.Null(variable.Value));
		Assert.Equal("s3cret", Assert.Single(result.Secrets!.Values).Value);

		// The test expects PLAYWRIGHT_MCP_PORT to be refused as a name, and also a name that
		// duplicates API_TOKEN.
		editor.EnvironmentVariables[1].Name = "PLAYWRIGHT_MCP_PORT";
		Assert.False(editor.CanApply);
		editor.EnvironmentVariables[1].Name = "API_TOKEN";
		Assert.False(editor.CanApply);
	}

	/// <summary>
	/// Minimal localization: culture change subscriptions are ignored and SetCulture does nothing.
	/// </summary>
	private sealed class KeyLocalization : ILocalizationService
	{
		public CultureInfo CurrentCulture => CultureInfo.InvariantCulture;

		public IReadOnlyList<CultureInfo> SupportedCultures => [CultureInfo.InvariantCulture];

		public event EventHandler? CultureChanged
		{
			add { }
			remove { }
		}

		public string this[string key] => key;

		public void SetCulture(CultureInfo culture)
		{
		}
	}
}
