/*
 * Runs diagnose as one synchronous engine call and maps its event lines into a result; the log
 * read is a plain pass-through.
 */
namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Runs the engine's diagnose verb (diagnostic_check events {id, status, detail}, then
/// diagnostic_completed {report}) and reads an operation's diagnostic log.
/// </summary>
public sealed class InstallationDiagnosticService(IEngineTransport transport) : IInstallationDiagnosticService
{
	/// <inheritdoc />
	public async Task<InstallationDiagnosticResult> InspectAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default)
	{
		// The helper throws Protocol unless diagnostic_completed was printed, so the Last call
		// below always finds one.
		IReadOnlyList<InstallationOperationEvent> events = await transport.RunEngineVerbAsync(
			request.Connection,
			request.AcceptedHostKey,
			request.OperationId,
			checksum => EngineRemoteCommandBuilder.BuildDiagnosticInspection(request.OperationId, request.Domain, checksum),
			"diagnostic_completed",
			cancellationToken);
		// Read turns a missing field or a status name that matches no InstallationDiagnosticStatus
		// member into a Protocol failure; checks keep their event order, and only the last
		// completed event's report is used.
		return EngineOperationCommands.Read(() => new InstallationDiagnosticResult(
			events.Where(item => item.Type == "diagnostic_check")
				.Select(item => new InstallationDiagnosticCheck(
					item.Data.Text("id"),
					Enum.Parse<InstallationDiagnosticStatus>(item.Data.Text("status"), ignoreCase: true),
					item.Data.Text("detail")))
				.ToArray(),
			events.Last(item => item.Type == "diagnostic_completed").Data.Text("report")));
	}

	/// <inheritdoc />
	public Task<string> ReadDiagnosticLogAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default) =>
		transport.ReadDiagnosticLogAsync(request.Connection, request.AcceptedHostKey, request.OperationId, cancellationToken);
}
