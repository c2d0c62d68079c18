/*
 * Checks backup module contracts for structural errors and collects readable messages instead of
 * stopping at the first one. Validate examines a single contract: its identifier, its dependency
 * list, each asset by kind, and whether each reconstructible asset points at an online asset in
 * the same contract. ValidateCatalog runs Validate on every contract, prefixes those errors with
 * the module identifier, and registers modules with valid identifiers. It then checks cross-module
 * dependencies and cycles against that registry. EnsureValid turns Validate's list into a single
 * exception. All identifier comparisons are ordinal.
 */
using System.Text.RegularExpressions;

namespace Selrevia.Core.Backup
{
    /// <summary>
    /// Validates module contracts and their dependency catalogs.
    /// </summary>
    public static partial class BackupModuleContractValidation
    {
        /// <summary>
        /// Validates one module contract without resolving external assets.
        /// </summary>
        /// <param name="contract">The contract to validate.</param>
        /// <returns>
        /// The validation errors. An empty collection indicates success.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Raised when <paramref name="contract"/> is null.
        /// </exception>
        public static IReadOnlyList<string> Validate(BackupModuleContract contract)
        {
            ArgumentNullException.ThrowIfNull(contract);

            List<string> errors = [];

            // IsIdentifier treats null as invalid, so a null ModuleId yields an error rather than
            // an exception.
            if (!IsIdentifier(contract.ModuleId))
            {
                errors.Add("The module identifier is invalid.");
            }

            if (contract.Dependencies is null)
            {
                errors.Add("Module dependencies are required.");
            }
            else
            {
                HashSet<string> dependencies = new(StringComparer.Ordinal);

                foreach (string dependency in contract.Dependencies)
                {
                    // A null or malformed dependency is never added to the set, so repeats of it
                    // are reported as invalid each time rather than as duplicates.
                    if (!IsIdentifier(dependency))
                    {
                        errors.Add("A module dependency identifier is invalid.");
                    }
                    else if (!dependencies.Add(dependency))
                    {
                        errors.Add(
                            "Module dependency '" + dependency +
                            "' is duplicated.");
                    }

                    // This check runs independently of the branches above. For example, module "a"
                    // with dependencies ["a", "a"] gets one self-dependency error from the first
                    // entry, then a duplicate error and a second self-dependency error from the
                    // second, three in all.
                    if (string.Equals(
                        dependency,
                        contract.ModuleId,
                        StringComparison.Ordinal))
                    {
                        errors.Add("A module cannot depend on itself.");
                    }
                }
            }

            // The early return keeps any dependency errors already collected but skips every asset
            // check.
            if (contract.Assets is null || contract.Assets.Count == 0)
            {
                errors.Add("At least one backup asset is required.");
                return errors;
            }

            Dictionary<string, BackupAssetContract> assetsById = new(StringComparer.Ordinal);

            foreach (BackupAssetContract asset in contract.Assets)
            {
                if (asset is null)
                {
                    errors.Add("A backup asset cannot be null.");
                    continue;
                }

                // Skipping here keeps the asset out of assetsById, so a reconstructible asset
                // naming it is later reported as referencing a missing declaration.
                if (!IsIdentifier(asset.AssetId))
                {
                    errors.Add("A backup asset identifier is invalid.");
                    continue;
                }

                // On a duplicate the first asset stays in the map, but the duplicate's own kind
                // check below still runs.
                if (!assetsById.TryAdd(asset.AssetId, asset))
                {
                    errors.Add(
                        "Backup asset '" + asset.AssetId +
                        "' is duplicated.");
                }

                switch (asset)
                {
                    case OnlineBackupAssetContract online:
                        // IsDefined rejects enum values produced by casting integers outside the
                        // declared members.
                        if (!Enum.IsDefined(online.Method) ||
                            !Enum.IsDefined(online.Consistency))
                        {
                            errors.Add(
                                "Backup asset '" + asset.AssetId +
                                "' has an unsupported online strategy.");
                        }
                        break;

                    case ExternalBackupAssetContract external:
                        if (string.IsNullOrWhiteSpace(external.Provider))
                        {
                            errors.Add(
                                "External backup asset '" + asset.AssetId +
                                "' requires a provider.");
                        }
                        break;

                    case ReconstructibleBackupAssetContract reconstructible:
                        if (!IsIdentifier(reconstructible.DeclarationAssetId))
                        {
                            errors.Add(
                                "Reconstructible asset '" + asset.AssetId +
                                "' requires a valid declaration asset identifier.");
                        }
                        break;

                    // Any BackupAssetContract subtype other than the three handled above lands
                    // here.
                    default:
                        errors.Add(
                            "Backup asset '" + asset.AssetId +
                            "' uses an unsupported contract.");
                        break;
                }
            }

            // This runs as a second pass so a declaration asset listed after its reconstructible
            // asset is still found. OfType skips null entries.
            foreach (ReconstructibleBackupAssetContract reconstructible in
                contract.Assets.OfType<ReconstructibleBackupAssetContract>())
            {
                // A null declaration identifier was already reported as invalid in the first pass.
                // A non-null malformed one still reaches the lookup below and also reports as
                // missing.
                if (reconstructible.DeclarationAssetId is null)
                {
                    continue;
                }

                if (!assetsById.TryGetValue(
                    reconstructible.DeclarationAssetId,
                    out BackupAssetContract declarationAsset))
                {
                    errors.Add(
                        $"Reconstructible asset '{reconstructible.AssetId}' references " +
                        $"missing declaration asset " +
                        $"'{reconstructible.DeclarationAssetId}'.");
                }
                else if (declarationAsset is not OnlineBackupAssetContract)
                {
                    errors.Add(
                        "Declaration asset '" +
                        reconstructible.DeclarationAssetId +
                        "' must use an online backup strategy.");
                }
            }

            return errors;
        }

        /// <summary>
        /// Validates module identifiers, dependency references, names, and cycles.
        /// </summary>
        /// <param name="contracts">The module contracts to validate together.</param>
        /// <returns>
        /// The validation errors. An empty collection indicates success.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Raised when <paramref name="contracts"/> is null.
        /// </exception>
        public static IReadOnlyList<string> ValidateCatalog(
            IEnumerable<BackupModuleContract> contracts)
        {
            ArgumentNullException.ThrowIfNull(contracts);

            Dictionary<string, BackupModuleContract> modules = new(StringComparer.Ordinal);
            List<string> errors = [];

            foreach (BackupModuleContract contract in contracts)
            {
                if (contract is null)
                {
                    errors.Add("A backup module contract cannot be null.");
                    continue;
                }

                // ModuleId may be null here; string concatenation renders it as empty text in the
                // prefix.
                foreach (string error in Validate(contract))
                {
                    errors.Add("Module '" + contract.ModuleId + "': " + error);
                }

                // Modules with invalid identifiers never enter the registry, so their dependencies
                // and cycles are not checked. On a duplicate, the first contract is kept.
                if (IsIdentifier(contract.ModuleId) &&
                    !modules.TryAdd(contract.ModuleId, contract))
                {
                    errors.Add(
                        "Backup module '" + contract.ModuleId +
                        "' is duplicated.");
                }
            }

            foreach (BackupModuleContract contract in modules.Values)
            {
                // Null dependency entries were already reported by Validate, so this pass only
                // looks for valid-looking identifiers that no registered module carries.
                if (contract.Dependencies is null)
                {
                    continue;
                }

                foreach (string dependencyId in contract.Dependencies)
                {
                    if (dependencyId is not null &&
                        !modules.ContainsKey(dependencyId))
                    {
                        errors.Add(
                            $"Backup module '{contract.ModuleId}' depends on missing module " +
                            $"'{dependencyId}'.");
                    }
                }
            }

            // Cycle detection runs even when earlier errors exist, over registered modules and
            // edges only to registered modules.
            DetectCycles(modules, errors);
            return errors;
        }

        /// <summary>
        /// Throws when a module contract fails static validation.
        /// </summary>
        /// <param name="contract">The contract to validate.</param>
        /// <exception cref="InvalidOperationException">
        /// Raised when validation returns any error.
        /// </exception>
        public static void EnsureValid(BackupModuleContract contract)
        {
            IReadOnlyList<string> errors = Validate(contract);

            if (errors.Count > 0)
            {
                throw new InvalidOperationException(string.Join(" ", errors));
            }
        }

        /// <summary>
        /// Depth-first search where a missing state means unvisited, 1 means on the current path,
        /// and 2 means finished. Reaching a module still at 1 is a back edge. For a -&gt; b -&gt;
        /// a, visiting a then b then a again reports only 'a', the module where the cycle closes,
        /// and not every member. Recursion depth grows with the length of a dependency chain.
        /// </summary>
        private static void DetectCycles(
            IReadOnlyDictionary<string, BackupModuleContract> modules,
            ICollection<string> errors)
        {
            Dictionary<string, int> states = new(StringComparer.Ordinal);
            HashSet<string> reported = new(StringComparer.Ordinal);

            void Visit(string moduleId)
            {
                if (states.TryGetValue(moduleId, out int state))
                {
                    if (state == 1 && reported.Add(moduleId))
                    {
                        errors.Add(
                            "Backup module dependency cycle includes '" +
                            moduleId + "'.");
                    }

                    return;
                }

                states[moduleId] = 1;
                // The indexer cannot miss, because identifiers come only from the registry keys or
                // from ContainsKey-checked dependencies.
                BackupModuleContract contract = modules[moduleId];

                if (contract.Dependencies is not null)
                {
                    foreach (string dependencyId in contract.Dependencies)
                    {
                        if (dependencyId is not null &&
                            modules.ContainsKey(dependencyId))
                        {
                            Visit(dependencyId);
                        }
                    }
                }

                // Marking the module finished only after its dependencies lets later visits from
                // other modules or the outer loop return immediately. As a result, each module is
                // expanded once.
                states[moduleId] = 2;
            }

            foreach (string moduleId in modules.Keys)
            {
                Visit(moduleId);
            }
        }

        private static bool IsIdentifier(string value)
        {
            // The null check is needed because contract fields can be null despite their
            // non-nullable declared types.
            return value is not null && IdentifierPattern().IsMatch(value);
        }

        /// <summary>
        /// The identifier must start with a lowercase letter, followed by lowercase letters or
        /// digits, with optional segments each joined by a single '.' or '-'. For example,
        /// "core.db-main" matches, while "Core", "a..b" and "a-" do not.
        /// </summary>
        [GeneratedRegex(
            "^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$",
            RegexOptions.CultureInvariant)]
        private static partial Regex IdentifierPattern();
    }
}
