/*
 * Checks the managed container module catalog and the validation and resolution helpers around it.
 * The full application catalog must build and return modules by id. Configurations are checked
 * against each setting's allowed values and against environment variable names. A secret setting's
 * value is drawn from a separate secret store when it is resolved. The resolver test builds its
 * own minimal definition, so that nothing but the secret lookup can make it fail.
 */
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.Core.Tests;

public sealed class ManagedContainerModuleTests
{
    // The same list, in the same order, as Selrevia.App/src/DI/ServicesModule.cs registers.
    private static ManagedContainerModuleCatalog CreateApplicationCatalog() => new([
        ..CoreManagedContainerModules.Definitions,
        ValkeyManagedContainerModule.Definition,
        PlaywrightManagedContainerModule.Definition,
        MonitoringManagedContainerModule.Definition,
        QdrantManagedContainerModule.Definition,
        DoclingManagedContainerModule.Definition,
        GotenbergManagedContainerModule.Definition
    ]);

    [Fact]
    public void ApplicationCatalogIsValid()
    {
        var catalog = CreateApplicationCatalog();

        // Nine definitions from six named modules means the core list contributes three.
        Assert.Equal(9, catalog.Definitions.Count);
        // Lookup by ModuleId returns the very instance that was registered.
        Assert.Same(GotenbergManagedContainerModule.Definition, catalog.GetRequired(GotenbergManagedContainerModule.ModuleId));
    }

    [Fact]
    public void ConfigurationWithASettingOutsideItsRangeIsRefused()
    {
        var definition = CreateApplicationCatalog().GetRequired(MonitoringManagedContainerModule.ModuleId);
        var valid = MonitoringManagedContainerModule.Create(true);
        // Copies the valid configuration and replaces only the retention-days value with 366,
        // leaving every other setting as Create made it.
        var invalid = valid with
        {
            Settings = valid.Settings
                .Select(item => item.Key == MonitoringManagedContainerModule.RetentionDaysSettingKey ? item with { Value = "366" } : item)
                .ToArray()
        };

        // The unchanged defaults produce no errors, so the single error reported for the copy
        // comes from 366 alone.
        Assert.Empty(ManagedContainerModuleValidation.ValidateConfiguration(definition, valid));
        Assert.Equal(
            ["Invalid value for setting retention-days."],
            ManagedContainerModuleValidation.ValidateConfiguration(definition, invalid));
    }

    [Fact]
    public void EnvironmentVariableNameEndingInALineFeedIsRefused()
    {
        var definition = CreateApplicationCatalog().GetRequired(PlaywrightManagedContainerModule.ModuleId);
        // A trailing line feed makes an otherwise ordinary name invalid, and the error message
        // quotes the name raw, line feed included.
        var configuration = PlaywrightManagedContainerModule.Create(true) with
        {
            EnvironmentVariables = [new ManagedContainerEnvironmentVariable("PATH\n", "/tmp")]
        };

        Assert.Equal(
            ["Invalid environment variable name: PATH\n."],
            ManagedContainerModuleValidation.ValidateConfiguration(definition, configuration));
    }

    [Fact]
    public void ResolverTakesASecretSettingFromTheSecretStore()
    {
        // A single text setting, api-key, is bound to the EXAMPLE_API_KEY environment variable,
        // and the health check, resource limits and lifecycle are just what a valid definition
        // needs.
        var definition = new ManagedContainerModuleDefinition(
            "example", 1,
            new ManagedContainerRuntimeDefinition("example", new ManagedContainerImagePolicy("example/app:1.0"), ["default"], [8080]),
            new ManagedContainerResourceLimits(0, 256, 64),
            [
                new ManagedContainerSettingDefinition("api-key", ManagedContainerSettingKind.Text, true,
                    new ManagedContainerSettingBinding(ManagedContainerSettingBindingKind.EnvironmentVariable, "EXAMPLE_API_KEY", true))
            ],
            new HashSet<string>(),
            [new ManagedContainerHealthCheckDefinition("ready", ManagedContainerHealthCheckKind.Tcp, "example:8080")],
            new ManagedContainerLifecycleDefinition(ManagedContainerBackupDisposition.Reconstructible, [], []));
        // Confirms that the hand-built definition is valid, so the later throw can only come from
        // the empty secret store.
        Assert.Empty(ManagedContainerModuleValidation.ValidateDefinition(definition));
        // The api-key value is null with its flag set, so its value must come from the secret
        // store.
        var configuration = new ManagedContainerModuleConfiguration(1, "example", true, definition.DefaultResources,
            [new ManagedContainerSettingValue("api-key", null, true)], []);
        // The store key is built with SettingKey, so the test does not spell out how setting keys
        // look inside the store.
        var secrets = new ManagedContainerModuleSecrets(new Dictionary<string, string>
        {
            [ManagedContainerModuleSecrets.SettingKey("api-key")] = "s3cret"
        });

        var resolved = ManagedContainerModuleResolver.Resolve(definition, configuration, secrets);

        // The secret reaches both the resolved settings and the bound environment variable.
        Assert.Equal("s3cret", resolved.Settings["api-key"]);
        Assert.Equal("s3cret", resolved.EnvironmentVariables["EXAMPLE_API_KEY"]);
        // With an empty store the secret cannot be found, and Resolve throws.
        Assert.Throws<InvalidOperationException>(() => ManagedContainerModuleResolver.Resolve(
            definition, configuration, new ManagedContainerModuleSecrets(new Dictionary<string, string>())));
    }
}
