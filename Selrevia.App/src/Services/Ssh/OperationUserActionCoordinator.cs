using System.Text.Json;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Answers the questions an operation asks with action_required {actionId, kind}: reads the action
/// (operation-action-read), asks the user and writes "accept" or "reject"
/// (operation-action-response). Kind sftp_host_key (details {host, port, algorithm, fingerprint})
/// asks to trust an SFTP server's key and records an accepted key in the given storage profile;
/// other kinds are rejected.
/// </summary>
public sealed class OperationUserActionCoordinator(
	IEngineTransport transport,
	IUserDialogService dialogs,
	ILocalizationService localization,
	ISftpStorageProfileService sftpProfiles) : IOperationUserActionCoordinator
{
	/// <inheritdoc />
	public async Task HandleAsync(
		InstallationOperationEvent operationEvent,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		SftpStorageProfileInfo? storageProfile,
		CancellationToken cancellationToken = default)
	{
		if (operationEvent.Type != "action_required")
		{
			return;
		}

		string operationId = operationEvent.OperationId;
		string actionId = EngineOperationCommands.Read(() => operationEvent.Data.Text("actionId"));
		EngineTransportResult read = await Run(EngineRemoteCommandBuilder.BuildOperationActionRead(operationId, actionId));
		JsonElement action = EngineOperationCommands.Read(
			() => EngineOperationCommands.Parse(read.StandardOutput, operationId, 0).Single(item => item.Type == "operation_action").Data);
		// An action answered before (its decision is set) is left as it is.
		if (EngineOperationCommands.Read(() => action.GetProperty("decision").ValueKind != JsonValueKind.Null))
		{
			return;
		}

		bool accept = EngineOperationCommands.Read(() => action.Text("kind")) == "sftp_host_key"
			&& await ConfirmHostKeyAsync(action, storageProfile);
		await Run(EngineRemoteCommandBuilder.BuildOperationActionResponse(operationId, actionId, accept ? "accept" : "reject"));

		Task<EngineTransportResult> Run(string commandText) =>
			transport.RunAsync(connection, acceptedHostKey, commandText, [], InstallationOperationFailure.Observation, cancellationToken);
	}

	private async Task<bool> ConfirmHostKeyAsync(JsonElement action, SftpStorageProfileInfo? storageProfile)
	{
		(string address, string algorithm, string fingerprint) = EngineOperationCommands.Read(() =>
		{
			JsonElement details = action.GetProperty("details");
			return ($"{details.Text("host")}:{details.GetProperty("port").GetInt32()}", details.Text("algorithm"), details.Text("fingerprint"));
		});
		bool accepted = await dialogs.ShowHostFingerprintConfirmationAsync(new HostFingerprintPrompt(
			localization["SftpHostFingerprintTitle"],
			address,
			algorithm,
			fingerprint,
			localization["SftpHostFingerprintExplanation"],
			localization["SftpHostFingerprintAccept"],
			localization["CommonCancel"]));
		if (accepted && storageProfile is not null)
		{
			sftpProfiles.AcceptHostKey(storageProfile.Id, algorithm, fingerprint);
		}

		return accepted;
	}
}
