/*
 * Checks that reading an installation composition document upgrades it to the current schema
 * version. Sections the old document lacks are filled with module defaults, and sections it does
 * carry are kept and still validated.
 */
using Selrevia.Core.Deployment;

namespace Selrevia.Core.Tests;

public sealed class InstallationCompositionConfigurationJsonTests
{
    private const string DisabledBackup =
        """{"enabled":false,"schedule":"03:30","retention":{"allCopiesForDays":7,"daily":30,"monthly":12}}""";

    [Fact]
    public void VersionOneDocumentIsUpgradedWithDisabledModuleSections()
    {
        // This schema 1 document holds only an id and a backup section, so every module section
        // checked below has to come from the defaults.
        var json = $$"""{"schemaVersion":1,"installationId":"inst-1","backup":{{DisabledBackup}}}""";

        var configuration = InstallationCompositionConfigurationJson.Deserialize(json);

        Assert.Equal(InstallationCompositionConfiguration.CurrentSchemaVersion, configuration.SchemaVersion);
        Assert.Equal("inst-1", configuration.InstallationId);
        Assert.Equal(ValkeyConfiguration.Disabled, configuration.Valkey);
        // Assert.Same shows that the defaults are the shared Disabled and Default instances, while
        // Valkey is compared by value instead.
        Assert.Same(PlaywrightManagedContainerModule.Disabled, configuration.Playwright);
        Assert.Same(MonitoringManagedContainerModule.Disabled, configuration.Monitoring);
        Assert.Same(QdrantManagedContainerModule.Disabled, configuration.Qdrant);
        Assert.Same(CaddyConfiguration.Default, configuration.Caddy);
        Assert.Same(DoclingManagedContainerModule.Disabled, configuration.Docling);
        Assert.Same(GotenbergManagedContainerModule.Disabled, configuration.Gotenberg);
    }

    [Fact]
    public void DocumentWithAnOutOfRangeValkeyWorkerCountIsRefused()
    {
        // A section present in an old document is kept rather than defaulted, and still validated.
        static string WithWorkers(int count) => $$$"""
            {"schemaVersion":1,"installationId":"inst-1","backup":{{{DisabledBackup}}},
             "valkey":{"enabled":true,"workerCount":{{{count}}},"workerConcurrency":5}}
            """;

        // Eight workers are read back as given while nine makes Deserialize throw, which puts the
        // upper bound at 8.
        Assert.Equal(8, InstallationCompositionConfigurationJson.Deserialize(WithWorkers(8)).Valkey!.WorkerCount);
        Assert.Throws<InvalidOperationException>(() => InstallationCompositionConfigurationJson.Deserialize(WithWorkers(9)));
    }
}
