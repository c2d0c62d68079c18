/*
 * Validates container module definitions, per-module configurations checked against their
 * definition, and whole catalogs of definitions. Every validator collects readable error strings
 * instead of stopping at the first problem, and an empty list means the input passed.
 * ValidateDefinition runs the private section checks in a fixed order. ValidateCatalog prefixes
 * each definition's errors with its module id, then adds checks across definitions: duplicate ids
 * and service names, unknown references and dependency cycles. The Ensure methods turn a non-empty
 * list into one InvalidOperationException, and no state is kept between calls apart from the
 * static regexes and the global reserved-name set.
 */
using System.Text.RegularExpressions;

namespace Selrevia.Core.Containers;

public static partial class ManagedContainerModuleValidation
{
    /// <summary>
    /// Exceeding this count adds an error, but ValidateEnvironmentVariables still checks each
    /// listed variable.
    /// </summary>
    public const int MaximumEnvironmentVariableCount = 64;
    public const int MaximumEnvironmentVariableValueLength = 8192;
    public const int MaximumSettingValueLength = 8192;
    /// <summary>
    /// Inclusive bounds used by ValidateResources; a zero CPU limit is accepted, and
    /// ValidateConfiguration treats a zero default CPU limit specially.
    /// </summary>
    public const int MinimumCpuLimitPercent = 0;
    public const int MaximumCpuLimitPercent = 800;
    /// <summary>
    /// Memory bounds are inclusive and in MiB; ValidateResources also rejects shared memory larger
    /// than the memory limit.
    /// </summary>
    public const long MinimumMemoryMib = 64;
    public const long MaximumMemoryMib = 131072;
    public const long MinimumSharedMemoryMib = 16;
    public const long MaximumSharedMemoryMib = 65536;

    /// <summary>
    /// Only a null definition throws; nested lists are read directly, except SupportingImages and
    /// SupportingServices, which are treated as empty when null.
    /// </summary>
    public static IReadOnlyList<string> ValidateDefinition(ManagedContainerModuleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        List<string> errors = [];

        // Lowercase runs of letters and digits joined by single dots or hyphens, so
        // "media.server-2" passes while "Media" or "a..b" fail.
        if (!ModuleIdPattern().IsMatch(definition.ModuleId)) errors.Add("ModuleId must use lowercase ASCII letters, digits, dots and hyphens.");
        if (definition.SchemaVersion < 1) errors.Add("SchemaVersion must be positive.");
        if (!Enum.IsDefined(definition.Role)) errors.Add("The managed container module role is invalid.");
        ValidateRuntime(definition.Runtime, errors);
        ValidateResources(definition.DefaultResources, errors);
        ValidateSettings(definition.Settings, errors);
        // The same reserved list later blocks user-supplied variables in
        // ValidateEnvironmentVariables, so its entries must themselves be valid variable names.
        ValidateEnvironmentNames(definition.ReservedEnvironmentVariables, "reserved environment variable", errors);
        ValidateHealthChecks(definition.HealthChecks, errors);
        ValidateModuleReferences(definition, errors);
        // Together with the enabled check in ValidateConfiguration, these rules keep a core module
        // always present and running.
        if (definition.Role == ManagedContainerModuleRole.Core)
        {
            if (definition.Lifecycle.SupportsRemoval) errors.Add("A core module cannot support removal.");
            if (definition.Lifecycle.Conflicts.Count > 0) errors.Add("A core module cannot declare conflicts.");
            if (definition.Lifecycle.SupportsSuspension) errors.Add("A core module cannot support suspension.");
        }
        return errors;
    }

    /// <summary>
    /// The definition itself is not revalidated here; ValidateSettingValues expects unique setting
    /// keys, so callers should pass a definition that already passed ValidateDefinition.
    /// </summary>
    public static IReadOnlyList<string> ValidateConfiguration(
        ManagedContainerModuleDefinition definition,
        ManagedContainerModuleConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(configuration);
        List<string> errors = [];

        // Both comparisons need exact equality: an ordinal id match and the same schema version,
        // not merely an older one.
        if (configuration.ModuleId != definition.ModuleId) errors.Add("The configuration module identifier does not match its definition.");
        if (configuration.SchemaVersion != definition.SchemaVersion) errors.Add("The configuration schema version is not supported by the module definition.");
        if (definition.Role == ManagedContainerModuleRole.Core && !configuration.Enabled) errors.Add("A core module must remain enabled.");
        // Suspension needs both conditions, so Suspended with Enabled false fails even when the
        // definition supports suspension.
        if (configuration.Suspended && (!configuration.Enabled || !definition.Lifecycle.SupportsSuspension)) errors.Add("Only an enabled module with suspension support can be suspended.");
        ValidateResources(configuration.Resources, errors);
        // Resources are only mapped for the customization comparison below, and ValidateResources
        // above still sees the stored value. For example, with a default CPU of 0,
        // LegacyCpuLimitPercent 100 and a configured CPU of 100, the effective CPU becomes 0. The
        // effective limits then equal the defaults if the other fields match.
        ManagedContainerResourceLimits effectiveResources = definition.DefaultResources.CpuLimitPercent == 0 && configuration.Resources.CpuLimitPercent == definition.LegacyCpuLimitPercent
            ? configuration.Resources with { CpuLimitPercent = 0 }
            : configuration.Resources;
        // Compares the effective limits with the defaults as whole values, so changing any single
        // field counts as customization.
        if (!definition.Runtime.AllowResourceCustomization && effectiveResources != definition.DefaultResources)
            errors.Add("This module does not allow resource customization.");
        ValidateSettingValues(definition, configuration.Settings, errors);
        ValidateEnvironmentVariables(definition, configuration.EnvironmentVariables, errors);
        return errors;
    }

    /// <summary>
    /// The input is materialized once because it is walked twice and then handed to cycle
    /// detection.
    /// </summary>
    public static IReadOnlyList<string> ValidateCatalog(IEnumerable<ManagedContainerModuleDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        ManagedContainerModuleDefinition[] catalog = definitions.ToArray();
        List<string> errors = [];
        HashSet<string> moduleIds = new(StringComparer.Ordinal);
        HashSet<string> serviceNames = new(StringComparer.Ordinal);
        foreach (ManagedContainerModuleDefinition definition in catalog)
        {
            // Each per-definition message gets a "moduleId: " prefix; the catalog-level messages
            // below carry their own wording.
            errors.AddRange(ValidateDefinition(definition).Select(error => $"{definition.ModuleId}: {error}"));
            // One error per extra occurrence, so three definitions with id "a" give two duplicate
            // errors.
            if (!moduleIds.Add(definition.ModuleId)) errors.Add($"Duplicate module identifier: {definition.ModuleId}.");
            // Main and supporting service names share one ordinal namespace across the whole
            // catalog, not just within a module.
            if (!serviceNames.Add(definition.Runtime.ServiceName)) errors.Add($"Duplicate container service name: {definition.Runtime.ServiceName}.");
            foreach (ManagedContainerSupportingServiceDefinition service in definition.Runtime.SupportingServices ?? Array.Empty<ManagedContainerSupportingServiceDefinition>())
                if (!serviceNames.Add(service.ServiceName)) errors.Add($"Duplicate container service name: {service.ServiceName}.");
        }

        // A second pass is needed so a reference to a module listed later in the catalog is still
        // found in moduleIds.
        foreach (ManagedContainerModuleDefinition definition in catalog)
        {
            foreach (string dependency in definition.Lifecycle.Dependencies)
                if (!moduleIds.Contains(dependency)) errors.Add($"{definition.ModuleId}: unknown dependency {dependency}.");
            foreach (string conflict in definition.Lifecycle.Conflicts)
                if (!moduleIds.Contains(conflict)) errors.Add($"{definition.ModuleId}: unknown conflict {conflict}.");
        }
        // Cycle detection runs even when earlier errors were found, and adds at most one message.
        DetectDependencyCycles(catalog, errors);
        return errors;
    }

    /// <summary>
    /// All messages are joined with single spaces into one exception message.
    /// </summary>
    public static void EnsureValidDefinition(ManagedContainerModuleDefinition definition)
    {
        IReadOnlyList<string> errors = ValidateDefinition(definition);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
    }

    public static void EnsureValidConfiguration(
        ManagedContainerModuleDefinition definition,
        ManagedContainerModuleConfiguration configuration)
    {
        IReadOnlyList<string> errors = ValidateConfiguration(definition, configuration);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
    }

    /// <summary>
    /// Appends runtime errors to the shared list; several conditions collapse into one combined
    /// message each.
    /// </summary>
    private static void ValidateRuntime(ManagedContainerRuntimeDefinition runtime, ICollection<string> errors)
    {
        if (!ServiceNamePattern().IsMatch(runtime.ServiceName)) errors.Add("The container service name is invalid.");
        ValidateImagePolicy(runtime.Image, "The container image", errors);
        // An empty network list and a badly named network produce the same message; networks
        // follow the service-name pattern.
        if (runtime.Networks.Count == 0 || runtime.Networks.Any(network => !ServiceNamePattern().IsMatch(network)))
            errors.Add("At least one valid internal network is required.");
        if (runtime.Networks.Distinct(StringComparer.Ordinal).Count() != runtime.Networks.Count)
            errors.Add("Container networks cannot be duplicated.");
        // Ports must lie in 1 to 65535 inclusive, so port 0 fails; a repeated port also fails.
        if (runtime.InternalPorts.Any(port => port is < 1 or > 65535) || runtime.InternalPorts.Distinct().Count() != runtime.InternalPorts.Count)
            errors.Add("Internal container ports are invalid or duplicated.");
        HashSet<string> supportingImageRoles = new(StringComparer.Ordinal);
        foreach (ManagedContainerSupportingImage supporting in runtime.SupportingImages ?? Array.Empty<ManagedContainerSupportingImage>())
        {
            // Because || short-circuits, a badly named role is not added to the set; each bad or
            // repeated role adds its own copy of the message.
            if (!SettingKeyPattern().IsMatch(supporting.Role) || !supportingImageRoles.Add(supporting.Role))
                errors.Add("Supporting container image roles are invalid or duplicated.");
            // Only supporting images pass true here, so only they may set MatchPrimaryVersion, and
            // then only with a versioned policy.
            ValidateImagePolicy(supporting.Image, $"Supporting image {supporting.Role}", errors, true);
        }
        HashSet<string> serviceRoles = new(StringComparer.Ordinal);
        // Seeded with the main service name so no supporting service can reuse it within the
        // module.
        HashSet<string> serviceNames = new(StringComparer.Ordinal) { runtime.ServiceName };
        foreach (ManagedContainerSupportingServiceDefinition supporting in runtime.SupportingServices ?? Array.Empty<ManagedContainerSupportingServiceDefinition>())
        {
            if (!SettingKeyPattern().IsMatch(supporting.Role) || !serviceRoles.Add(supporting.Role))
                errors.Add("Supporting container service roles are invalid or duplicated.");
            if (!ServiceNamePattern().IsMatch(supporting.ServiceName) || !serviceNames.Add(supporting.ServiceName))
                errors.Add("Supporting container service names are invalid or duplicated.");
            ValidateImagePolicy(supporting.Image, $"Supporting service {supporting.Role}", errors);
            // Supporting service networks combine emptiness, naming and duplication into one
            // check, unlike the main runtime's two messages.
            if (supporting.Networks.Count == 0 || supporting.Networks.Any(network => !ServiceNamePattern().IsMatch(network)) || supporting.Networks.Distinct(StringComparer.Ordinal).Count() != supporting.Networks.Count)
                errors.Add($"Supporting service {supporting.Role} networks are invalid or duplicated.");
            if (supporting.InternalPorts.Any(port => port is < 1 or > 65535) || supporting.InternalPorts.Distinct().Count() != supporting.InternalPorts.Count)
                errors.Add($"Supporting service {supporting.Role} ports are invalid or duplicated.");
            // Rejects any HostAccess value outside the declared enum members, such as a numeric
            // cast.
            if (!Enum.IsDefined(supporting.HostAccess)) errors.Add($"Supporting service {supporting.Role} host access is invalid.");
            ValidateResources(supporting.Resources, errors);
            ValidateHealthChecks(supporting.HealthChecks, errors);
        }
    }

    private static bool IsPinnedImage(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference) || reference.Any(char.IsWhiteSpace)) return false;
        if (reference.Contains("@sha256:", StringComparison.Ordinal))
            return Regex.IsMatch(reference, @"@sha256:[a-f0-9]{64}$");
        int lastSlash = reference.LastIndexOf('/');
        int lastColon = reference.LastIndexOf(':');
        // The colon must come after the last slash and must not be the final character, so "app:"
        // has no tag.
        if (lastColon <= lastSlash || lastColon >= reference.Length - 1) return false;
        string tag = reference[(lastColon + 1)..];
        // A tag must contain at least one ASCII digit and must not be one of the listed floating
        // names.
        return tag.Any(char.IsAsciiDigit)
            && tag is not "latest" and not "stable" and not "main" and not "master" and not "edge" and not "nightly" and not "production";
    }

    /// <summary>
    /// A policy with SupportedVersionPrefix set is versioned: it needs a plain repository source
    /// and a prefix of one to three numeric parts, such as "16", "16.2" or "16.2.1". Otherwise the
    /// reference must be pinned by IsPinnedImage.
    /// </summary>
    private static void ValidateImagePolicy(
        ManagedContainerImagePolicy policy,
        string label,
        ICollection<string> errors,
        bool allowPrimaryVersionMatch = false)
    {
        bool versioned = policy.SupportedVersionPrefix != null;
        if (versioned)
        {
            if (!IsImageSource(policy.Reference)) errors.Add($"{label} source is invalid.");
            if (!Regex.IsMatch(policy.SupportedVersionPrefix!, @"^[0-9]+(?:\.[0-9]+){0,2}$"))
                errors.Add($"{label} supported version prefix is invalid.");
        }
        else if (!IsPinnedImage(policy.Reference)) errors.Add($"{label} must use an exact non-latest tag or sha256 digest.");
        // MatchPrimaryVersion needs both caller permission and a versioned policy; the label
        // prefixes every message.
        if (policy.MatchPrimaryVersion && (!allowPrimaryVersionMatch || !versioned))
            errors.Add($"{label} cannot match the primary image version.");
    }

    /// <summary>
    /// Rejects any '@', so digests are not accepted as versioned sources. The repository is split
    /// from an optional tag at the last colon that follows the last slash. For example, "org/db:16"
    /// gives repository "org/db" and tag "16", and each slash-separated part must be letters,
    /// digits, dots, underscores or hyphens.
    /// </summary>
    private static bool IsImageSource(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference) || reference.Any(char.IsWhiteSpace) ||
            reference.Contains('@', StringComparison.Ordinal)) return false;
        int lastSlash = reference.LastIndexOf('/');
        int lastColon = reference.LastIndexOf(':');
        string repository = lastColon > lastSlash ? reference[..lastColon] : reference;
        string? suppliedTag = lastColon > lastSlash ? reference[(lastColon + 1)..] : null;
        return repository.Length > 0 && repository.Split('/').All(part => Regex.IsMatch(part, @"^[A-Za-z0-9._-]+$")) &&
            (suppliedTag == null || Regex.IsMatch(suppliedTag, @"^[A-Za-z0-9._-]+$"));
    }

    /// <summary>
    /// Each bound is inclusive. Shared memory also may not exceed memory, so memory 64 with shared
    /// memory 128 fails even though both lie in range.
    /// </summary>
    private static void ValidateResources(ManagedContainerResourceLimits resources, ICollection<string> errors)
    {
        if (resources.CpuLimitPercent is < MinimumCpuLimitPercent or > MaximumCpuLimitPercent)
            errors.Add("The CPU limit is outside the supported range.");
        if (resources.MemoryMib is < MinimumMemoryMib or > MaximumMemoryMib)
            errors.Add("The memory limit is outside the supported range.");
        if (resources.SharedMemoryMib is < MinimumSharedMemoryMib or > MaximumSharedMemoryMib ||
            resources.SharedMemoryMib > resources.MemoryMib)
            errors.Add("The shared memory limit is invalid.");
    }

    /// <summary>
    /// Binding uniqueness is keyed by kind plus target, so the same target under two binding kinds
    /// is allowed, while two settings with the same kind and target are not.
    /// </summary>
    private static void ValidateSettings(IReadOnlyList<ManagedContainerSettingDefinition> settings, ICollection<string> errors)
    {
        HashSet<string> keys = new(StringComparer.Ordinal);
        HashSet<string> bindings = new(StringComparer.Ordinal);
        foreach (ManagedContainerSettingDefinition setting in settings)
        {
            if (!SettingKeyPattern().IsMatch(setting.Key)) errors.Add($"Invalid setting key: {setting.Key}.");
            if (!keys.Add(setting.Key)) errors.Add($"Duplicate setting key: {setting.Key}.");
            // A target must be non-blank and at most 128 characters; environment targets must also
            // match the variable-name pattern.
            if (string.IsNullOrWhiteSpace(setting.Binding.Target) || setting.Binding.Target.Length > 128)
                errors.Add($"Invalid binding target for setting {setting.Key}.");
            if (setting.Binding.Kind == ManagedContainerSettingBindingKind.EnvironmentVariable &&
                !EnvironmentVariableNamePattern().IsMatch(setting.Binding.Target))
                errors.Add($"Invalid environment binding for setting {setting.Key}.");
            if (!bindings.Add($"{setting.Binding.Kind}:{setting.Binding.Target}")) errors.Add($"Duplicate setting binding target: {setting.Binding.Target}.");
            ValidateSettingDefinition(setting, errors);
        }
    }

    /// <summary>
    /// Secret settings must be text and have no default. Numeric limits belong only to integer
    /// settings, and allowed values belong only to choice settings.
    /// </summary>
    private static void ValidateSettingDefinition(ManagedContainerSettingDefinition setting, ICollection<string> errors)
    {
        if (setting.Binding.ContainsSecret && setting.Kind != ManagedContainerSettingKind.Text)
            errors.Add($"Secret setting {setting.Key} must use the text type.");
        if (setting.Binding.ContainsSecret && setting.DefaultValue != null)
            errors.Add($"Secret setting {setting.Key} cannot define a default value.");
        if (setting.Kind == ManagedContainerSettingKind.Integer)
        {
            // Equal minimum and maximum are allowed; only a minimum above the maximum is an error.
            if (setting.Minimum.HasValue && setting.Maximum.HasValue && setting.Minimum > setting.Maximum)
                errors.Add($"Invalid numeric range for setting {setting.Key}.");
        }
        else if (setting.Minimum.HasValue || setting.Maximum.HasValue)
        {
            errors.Add($"Only integer settings can define numeric limits: {setting.Key}.");
        }
        if (setting.Kind == ManagedContainerSettingKind.Choice)
        {
            // A choice list must be non-empty, contain no blank entries and have no ordinal
            // duplicates.
            if (setting.AllowedValues == null || setting.AllowedValues.Count == 0 || setting.AllowedValues.Any(string.IsNullOrWhiteSpace)
                || setting.AllowedValues.Distinct(StringComparer.Ordinal).Count() != setting.AllowedValues.Count)
                errors.Add($"Choice setting {setting.Key} requires unique allowed values.");
        }
        else if (setting.AllowedValues != null) errors.Add($"Only choice settings can define allowed values: {setting.Key}.");
        // A default is checked with the same rules as user values, including integer limits and
        // the choice list.
        if (setting.DefaultValue != null && !IsSettingValueValid(setting, setting.DefaultValue))
            errors.Add($"Invalid default value for setting {setting.Key}.");
    }

    /// <summary>
    /// ToDictionary throws ArgumentException on duplicate setting keys, so the definition must
    /// already have unique keys.
    /// </summary>
    private static void ValidateSettingValues(
        ManagedContainerModuleDefinition definition,
        IReadOnlyList<ManagedContainerSettingValue> values,
        ICollection<string> errors)
    {
        Dictionary<string, ManagedContainerSettingDefinition> definitions = definition.Settings.ToDictionary(
            setting => setting.Key,
            StringComparer.Ordinal);
        HashSet<string> keys = new(StringComparer.Ordinal);
        foreach (ManagedContainerSettingValue value in values)
        {
            // Only the first occurrence of a key is checked further; later copies only report the
            // duplicate.
            if (!keys.Add(value.Key)) errors.Add($"Duplicate setting value: {value.Key}.");
            else if (!definitions.TryGetValue(value.Key, out ManagedContainerSettingDefinition? setting)) errors.Add($"Unknown setting value: {value.Key}.");
            else
            {
                if (value.IsSecret != setting.Binding.ContainsSecret)
                    errors.Add($"Secret classification mismatch for setting {value.Key}.");
                // Secret values must arrive with a null Value; only their classification is
                // checked here.
                if (value.IsSecret && value.Value != null)
                    errors.Add($"Secret setting {value.Key} cannot be stored in the declaration.");
                if (!value.IsSecret && value.Value != null && !IsSettingValueValid(setting, value.Value))
                    errors.Add($"Invalid value for setting {value.Key}.");
            }
        }
        foreach (ManagedContainerSettingDefinition setting in definition.Settings)
        {
            // Key matching uses ordinal string equality. A required setting with a default may be
            // omitted, and a present required secret is not checked for emptiness.
            ManagedContainerSettingValue? value = values.FirstOrDefault(item => item.Key == setting.Key);
            if (setting.Required && value == null && setting.DefaultValue == null) errors.Add($"Required setting is missing: {setting.Key}.");
            if (setting.Required && value != null && !value.IsSecret && string.IsNullOrWhiteSpace(value.Value))
                errors.Add($"Required setting is empty: {setting.Key}.");
        }
    }

    /// <summary>
    /// Values over 8192 characters or containing NUL fail for every kind. Boolean uses
    /// bool.TryParse, which accepts "true" or "False" without regard to case. Integer parses a long
    /// and applies inclusive limits, so with limits 1 to 10, "11" fails. An unknown kind always
    /// fails.
    /// </summary>
    private static bool IsSettingValueValid(ManagedContainerSettingDefinition setting, string value)
    {
        if (value.Length > MaximumSettingValueLength || value.IndexOf('\0') >= 0) return false;
        return setting.Kind switch
        {
            ManagedContainerSettingKind.Text => true,
            ManagedContainerSettingKind.Boolean => bool.TryParse(value, out _),
            ManagedContainerSettingKind.Integer => long.TryParse(value, out long number)
                && (!setting.Minimum.HasValue || number >= setting.Minimum)
                && (!setting.Maximum.HasValue || number <= setting.Maximum),
            ManagedContainerSettingKind.Choice => setting.AllowedValues?.Contains(value, StringComparer.Ordinal) == true,
            _ => false
        };
    }

    /// <summary>
    /// When the definition forbids additional variables, any non-empty list gives one error and
    /// returns early, so no per-variable messages follow.
    /// </summary>
    private static void ValidateEnvironmentVariables(
        ManagedContainerModuleDefinition definition,
        IReadOnlyList<ManagedContainerEnvironmentVariable> variables,
        ICollection<string> errors)
    {
        if (!definition.Runtime.AllowAdditionalEnvironmentVariables && variables.Count > 0)
        {
            errors.Add("This module does not allow additional environment variables.");
            return;
        }

        // Going over the limit does not stop the per-variable checks below.
        if (variables.Count > MaximumEnvironmentVariableCount) errors.Add("Too many additional environment variables.");
        HashSet<string> names = new(StringComparer.Ordinal);
        // Targets of settings bound to environment variables are treated as managed, so users
        // cannot override them directly.
        HashSet<string> managed = definition.Settings
            .Where(setting => setting.Binding.Kind == ManagedContainerSettingBindingKind.EnvironmentVariable)
            .Select(setting => setting.Binding.Target)
            .ToHashSet(StringComparer.Ordinal);
        foreach (ManagedContainerEnvironmentVariable variable in variables)
        {
            if (!EnvironmentVariableNamePattern().IsMatch(variable.Name)) errors.Add($"Invalid environment variable name: {variable.Name}.");
            if (!names.Add(variable.Name)) errors.Add($"Duplicate environment variable: {variable.Name}.");
            // A name is blocked if it is in the global set, the definition's reserved list or a
            // setting binding.
            if (GlobalReservedEnvironmentVariables.Contains(variable.Name) ||
                definition.ReservedEnvironmentVariables.Contains(variable.Name) ||
                managed.Contains(variable.Name))
                errors.Add($"Environment variable is managed by Selrevia: {variable.Name}.");
            if (variable.IsSecret && variable.Value != null)
                errors.Add($"Secret environment variable {variable.Name} cannot be stored in the declaration.");
            // A non-secret variable needs a value of at most 8192 characters with no NUL, carriage
            // return or line feed; a null value also fails.
            if (!variable.IsSecret && (variable.Value == null || variable.Value.Length > MaximumEnvironmentVariableValueLength ||
                variable.Value.IndexOf('\0') >= 0 || variable.Value.IndexOfAny(['\r', '\n']) >= 0))
                errors.Add($"Invalid environment variable value: {variable.Name}.");
        }
    }

    /// <summary>
    /// At least one check is required. Each check needs a valid, unique id, a non-blank target and
    /// a timeout from 1 to 300 seconds inclusive, and any failure gives one message per check.
    /// </summary>
    private static void ValidateHealthChecks(IReadOnlyList<ManagedContainerHealthCheckDefinition> checks, ICollection<string> errors)
    {
        if (checks.Count == 0) errors.Add("At least one module health check is required.");
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (ManagedContainerHealthCheckDefinition check in checks)
        {
            if (!SettingKeyPattern().IsMatch(check.CheckId) || !ids.Add(check.CheckId) ||
                string.IsNullOrWhiteSpace(check.Target) || check.TimeoutSeconds is < 1 or > 300)
                errors.Add($"Invalid health check: {check.CheckId}.");
        }
    }

    /// <summary>
    /// Checks reference syntax only; ValidateCatalog later confirms that the referenced modules
    /// exist.
    /// </summary>
    private static void ValidateModuleReferences(ManagedContainerModuleDefinition definition, ICollection<string> errors)
    {
        IReadOnlyList<string> dependencies = definition.Lifecycle.Dependencies;
        IReadOnlyList<string> conflicts = definition.Lifecycle.Conflicts;
        if (dependencies.Any(reference => !ModuleIdPattern().IsMatch(reference)) ||
            dependencies.Distinct(StringComparer.Ordinal).Count() != dependencies.Count)
            errors.Add("Module dependencies are invalid or duplicated.");
        if (conflicts.Any(reference => !ModuleIdPattern().IsMatch(reference)) ||
            conflicts.Distinct(StringComparer.Ordinal).Count() != conflicts.Count)
            errors.Add("Module conflicts are invalid or duplicated.");
        // Self-reference and overlap between the dependency and conflict lists share one message,
        // so a module cannot both require and exclude another.
        if (dependencies.Contains(definition.ModuleId, StringComparer.Ordinal) ||
            conflicts.Contains(definition.ModuleId, StringComparer.Ordinal) ||
            dependencies.Intersect(conflicts, StringComparer.Ordinal).Any())
            errors.Add("A module cannot depend on or conflict with itself, or both depend on and conflict with another module.");
    }

    /// <summary>
    /// The kind text is placed only in the message; both a bad name and a repeated name report
    /// "Invalid or duplicate".
    /// </summary>
    private static void ValidateEnvironmentNames(IEnumerable<string> names, string kind, ICollection<string> errors)
    {
        HashSet<string> uniqueNames = new(StringComparer.Ordinal);
        foreach (string name in names)
        {
            if (!EnvironmentVariableNamePattern().IsMatch(name) || !uniqueNames.Add(name))
                errors.Add($"Invalid or duplicate {kind}: {name}.");
        }
    }

    /// <summary>
    /// Depth-first search: visiting holds modules on the current path, and reaching one again means
    /// a cycle. Visited holds modules already shown to reach no cycle, and duplicate ids keep their
    /// first definition. Dependencies missing from the catalog are skipped. The cycle is reported
    /// under the module that started the search, which may lie outside it: with a→b, b→c and c→b,
    /// the message names "a".
    /// </summary>
    private static void DetectDependencyCycles(IReadOnlyList<ManagedContainerModuleDefinition> definitions, ICollection<string> errors)
    {
        Dictionary<string, ManagedContainerModuleDefinition> catalog = new(StringComparer.Ordinal);
        foreach (ManagedContainerModuleDefinition definition in definitions) catalog.TryAdd(definition.ModuleId, definition);
        HashSet<string> visited = new(StringComparer.Ordinal);
        HashSet<string> visiting = new(StringComparer.Ordinal);
        bool Visit(string moduleId)
        {
            if (visited.Contains(moduleId)) return false;
            if (!visiting.Add(moduleId)) return true;
            if (catalog.TryGetValue(moduleId, out ManagedContainerModuleDefinition? definition))
                foreach (string dependency in definition.Lifecycle.Dependencies)
                    if (catalog.ContainsKey(dependency) && Visit(dependency)) return true;
            visiting.Remove(moduleId);
            visited.Add(moduleId);
            return false;
        }
        foreach (ManagedContainerModuleDefinition definition in definitions)
        {
            // Each outer search starts with an empty path set, while modules fully explored
            // earlier stay in visited and are skipped at once.
            visiting.Clear();
            if (Visit(definition.ModuleId))
            {
                errors.Add($"{definition.ModuleId}: module dependencies contain a cycle.");
                // Stops after the first cycle, so a catalog with several cycles reports only one.
                return;
            }
        }
    }

    /// <summary>
    /// Module ids and their references: lowercase letters and digits with single dot or hyphen
    /// separators, so "a.b-c" passes and "a-" fails.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex ModuleIdPattern();

    /// <summary>
    /// Used for service and network names: hyphens or underscores may separate runs, but dots are
    /// not allowed.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[-_][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex ServiceNamePattern();

    /// <summary>
    /// Used for setting keys, supporting roles and health check ids; unlike module ids, the first
    /// character must be a letter, so "1abc" fails.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex SettingKeyPattern();

    /// <summary>
    /// Names start with a letter or underscore and are at most 128 characters long; \z, unlike $,
    /// does not match before a final line feed.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,127}\z", RegexOptions.CultureInvariant)]
    private static partial Regex EnvironmentVariableNamePattern();

    /// <summary>
    /// These names are blocked as additional variables for every module, on top of each
    /// definition's own reserved list.
    /// </summary>
    private static readonly IReadOnlySet<string> GlobalReservedEnvironmentVariables = new HashSet<string>(StringComparer.Ordinal)
    {
        "HOME", "HOSTNAME", "LOGNAME", "PATH", "PWD", "SHELL", "SHLVL", "USER"
    };
}
