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
	private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(45);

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
		string actionId;
		JsonElement action;
		try
		{
			actionId = operationEvent.Data.GetProperty("actionId").GetString()!;
			EngineTransportResult read = await Run(EngineRemoteCommandBuilder.BuildOperationActionRead(operationId, actionId));
			action = EngineOperationCommands.Parse(read.StandardOutput, operationId, 0).Single(item => item.Type == "operation_action").Data;
			if (action.GetProperty("decision").ValueKind != JsonValueKind.Null)
			{
				return;
			}
		}
		catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException)
		{
			throw new InstallationOperationException(InstallationOperationFailure.Protocol, exception);
		}

		bool accept = action.GetProperty("kind").GetString() == "sftp_host_key" && await ConfirmHostKeyAsync(action.GetProperty("details"), storageProfile);
		await Run(EngineRemoteCommandBuilder.BuildOperationActionResponse(operationId, actionId, accept ? "accept" : "reject"));

		Task<EngineTransportResult> Run(string commandText) => EngineOperationCommands.RunAsync(
			transport, connection, acceptedHostKey, commandText, [], InstallationOperationFailure.Observation, CommandTimeout, cancellationToken);
	}

	private async Task<bool> ConfirmHostKeyAsync(JsonElement details, SftpStorageProfileInfo? storageProfile)
	{
		string algorithm = details.GetProperty("algorithm").GetString()!;
		string fingerprint = details.GetProperty("fingerprint").GetString()!;
		bool accepted = await dialogs.ShowHostFingerprintConfirmationAsync(new HostFingerprintPrompt(
			localization["SftpHostFingerprintTitle"],
			$"{details.GetProperty("host").GetString()}:{details.GetProperty("port").GetInt32()}",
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
