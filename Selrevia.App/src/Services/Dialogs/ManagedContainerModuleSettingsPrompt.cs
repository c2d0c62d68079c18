/*
 * Bundles a module's definition and configuration with optional editor inputs. These are secrets,
 * a worker count limit, help and secret-loading callbacks and the set of available secret keys. A
 * runtime-control flag defaults to false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selrevia.Core.Containers;

namespace Selrevia.App.Services.Dialogs;

public sealed record ManagedContainerModuleSettingsPrompt(
	ManagedContainerModuleDefinition Definition,
	ManagedContainerModuleConfiguration Configuration,
	ManagedContainerModuleSecrets? Secrets = null,
	int? MaximumValkeyWorkerCount = null,
	Func<string, Task>? ShowContextHelpAsync = null,
	IReadOnlySet<string>? AvailableSecretKeys = null,
	Func<string, Task<string?>>? LoadSecretAsync = null,
	bool AllowRuntimeControl = false);
