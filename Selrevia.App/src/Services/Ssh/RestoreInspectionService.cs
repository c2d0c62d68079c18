using System.Text;
using System.Text.Json;
using Selrevia.Core.Recovery;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Lists the snapshots a restore can use (engine verb restore-inspect: the restore configuration
/// and the secrets as payloads; restore_snapshot {id, time, hostname, sizeBytes, fileCount, tags}
/// per snapshot, then restore_inspection_completed). A repository that is missing or not opened
/// by the password fails with RestoreInspectionFailure.Repository, a configured snapshot the
/// repository lacks with SnapshotMissing.
/// </summary>
public sealed class RestoreInspectionService(IEngineTransport transport) : IRestoreInspectionService
{
	private static readonly JsonSerializerOptions SnapshotOptions = new(JsonSerializerDefaults.Web);

	/// <inheritdoc />
	public async Task<RestoreInspectionResult> InspectAsync(RestoreInspectionRequest request, CancellationToken cancellationToken = default)
	{
		IReadOnlyList<InstallationOperationEvent> events = await transport.InspectAsync<RestoreInspectionFailure>(
			request.Connection,
			request.AcceptedHostKey,
			request.OperationId,
			"restore-inspect",
			Encoding.UTF8.GetBytes(RestoreConfigurationJson.Serialize(request.Configuration)),
			request.Secrets,
			"restore_inspection_completed",
			(failure, inner) => new RestoreInspectionException(failure, inner),
			cancellationToken);
		try
		{
			return new RestoreInspectionResult(events
				.Where(item => item.Type == "restore_snapshot")
				.Select(item => item.Data.Deserialize<RestoreSnapshotInfo>(SnapshotOptions)!)
				.OrderByDescending(snapshot => snapshot.Time)
				.ToList());
		}
		catch (JsonException exception)
		{
			throw new RestoreInspectionException(RestoreInspectionFailure.Protocol, exception);
		}
	}
}
