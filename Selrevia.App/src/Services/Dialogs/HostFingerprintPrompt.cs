/*
 * Carries the strings shown when asking the user to accept a host's key fingerprint, with confirm
 * and cancel labels.
 */
using Selrevia.App.ViewModels;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.Core.Containers;
using Renci.SshNet.Common;

namespace Selrevia.App.Services.Dialogs;

public sealed record HostFingerprintPrompt(
	string Title,
	string Address,
	string KeyType,
	string Fingerprint,
	string Explanation,
	string ConfirmButtonText,
	string CancelButtonText);
