/*
 * Declares the optional Playwright module: its static definition, a disabled default, and factory
 * and check methods for its configuration. The definition has one required Boolean setting that
 * the user can edit, the shared browser context, which is passed to the container as an
 * environment variable with default "false". Create writes that setting's value, adds any
 * environment variables and overrides the default memory. It then validates the result through
 * EnsureValid, which throws on any rule it breaks. The resource rules match those of the Gotenberg
 * module.
 */
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

public static class PlaywrightManagedContainerModule
{
    public const string ModuleId = "playwright";
    public const int SchemaVersion = 1;
    public const string ImageReference = "mcr.microsoft.com/playwright/mcp:latest";
    public const string VersionPrefix = "0.0";
    /// <summary>
    /// The key is both the setting's definition key and the key Create writes the value under.
    /// </summary>
    public const string SharedBrowserContextSettingKey =
        "shared-browser-context";
    /// <summary>
    /// Port 8931 matches the runtime's exposed port and the mcp-port health check.
    /// </summary>
    public const string InternalEndpoint = "http://playwright:8931/mcp";
    public const long MinimumMemoryMib = 1024;
    public const long MaximumMemoryMib = 8192;
    public const long DefaultMemoryMib = 1024;

    /// <summary>
    /// Besides the setting, the definition lists six PLAYWRIGHT_MCP_ variable names, a TCP probe
    /// with a 5-second timeout, and an n8n dependency.
    /// </summary>
    public static ManagedContainerModuleDefinition Definition { get; } =
        new(
            ModuleId,
            SchemaVersion,
            new(
                ModuleId,
                new(ImageReference, false, VersionPrefix),
                ["default"],
                [8931],
                true,
                true
            ),
            new(0, DefaultMemoryMib, DefaultMemoryMib),
            [
                new(
                    SharedBrowserContextSettingKey,
                    ManagedContainerSettingKind.Boolean,
                    true,
                    new(
                        ManagedContainerSettingBindingKind.EnvironmentVariable,
                        "PLAYWRIGHT_MCP_SHARED_BROWSER_CONTEXT"
                    ),
                    bool.FalseString.ToLowerInvariant(),
                    null,
                    null,
                    null,
                    "PlaywrightSharedBrowserContextLabel",
                    "PlaywrightSharedBrowserContextDescription",
                    true
                )
            ],
            new HashSet<string>(StringComparer.Ordinal)
            {
                "PLAYWRIGHT_MCP_ALLOWED_HOSTS",
                "PLAYWRIGHT_MCP_HEADLESS",
                "PLAYWRIGHT_MCP_HOST",
                "PLAYWRIGHT_MCP_PORT",
                "PLAYWRIGHT_MCP_SANDBOX",
                "PLAYWRIGHT_MCP_NO_SANDBOX"
            },
            [
                new(
                    "mcp-port",
                    ManagedContainerHealthCheckKind.Tcp,
                    "playwright:8931",
                    5
                )
            ],
            new(
                ManagedContainerBackupDisposition.Reconstructible,
                [CoreManagedContainerModules.N8nModuleId],
                [],
                true,
                true,
                true,
                true
            ),
            "CompositionPlaywrightTitle",
            "CompositionPlaywrightDescription",
            ManagedContainerModuleRole.Optional,
            100
        );

    /// <summary>
    /// Built by Create, so it needs Definition initialized first; static initializers run in
    /// declaration order.
    /// </summary>
    public static ManagedContainerModuleConfiguration Disabled { get; } =
        Create(false, null, false);

    /// <summary>
    /// A null variables list becomes empty; every other argument goes straight into the
    /// configuration before validation.
    /// </summary>
    public static ManagedContainerModuleConfiguration Create(
        bool enabled,
        IReadOnlyList<ManagedContainerEnvironmentVariable>? variables = null,
        bool sharedBrowserContext = false,
        bool suspended = false,
        long memoryMib = DefaultMemoryMib
    )
    {
        // bool.ToString gives "True" or "False"; lowercasing gives "true" or "false", the form of
        // the definition's default.
        var configuration = new ManagedContainerModuleConfiguration(
            Definition.SchemaVersion,
            Definition.ModuleId,
            enabled,
            Definition.DefaultResources with { MemoryMib = memoryMib },
            [
                new(
                    SharedBrowserContextSettingKey,
                    sharedBrowserContext.ToString().ToLowerInvariant(),
                    false
                )
            ],
            variables ?? [],
            suspended
        );
        EnsureValid(configuration);
        return configuration;
    }

    public static void EnsureValid(
        ManagedContainerModuleConfiguration configuration
    )
    {
        ManagedContainerModuleValidation.EnsureValidConfiguration(
            Definition,
            configuration
        );
        // SharedMemoryMib must equal DefaultMemoryMib, 1024. For example, 3072 MiB passes; 9216
        // fails above the maximum and 1500 fails the multiple-of-1024 test.
        if (
            (configuration.Resources.CpuLimitPercent != 0
                && configuration.Resources.CpuLimitPercent != 100)
            || configuration.Resources.SharedMemoryMib
                != DefaultMemoryMib
            || configuration.Resources.MemoryMib is < MinimumMemoryMib
                or > MaximumMemoryMib
            || configuration.Resources.MemoryMib % 1024 != 0
        )
        {
            throw new InvalidOperationException(
                "Playwright resource limits are invalid."
            );
        }
    }
}
