#pragma warning disable SA1402
#pragma warning disable SA1649

namespace Selrevia.App.Services.Support;

/// <summary>
/// One feedback report as it is posted to the support website; the parameter names are the JSON
/// names.
/// </summary>
public sealed record FeedbackSubmission(
	Guid ClientReportId,
	string ClientId,
	FeedbackKind Kind,
	string? Area,
	string Description,
	string? Contact,
	SafeClientContext? Context);

/// <summary>
/// The client facts an error report may carry: nothing that names a server or a user.
/// </summary>
public sealed record SafeClientContext(
	string ApplicationVersion,
	string OperatingSystem,
	string Architecture,
	string Culture);

/// <summary>A question for the support assistant.</summary>
public sealed record AssistantQuestion(string ClientId, string Question, string Culture);

/// <summary>The assistant's answer.</summary>
public sealed record AssistantAnswer(string Answer);

/// <summary>
/// What the about dialog shows of the application and the machine it runs on.
/// </summary>
public sealed record AboutApplicationInfo(
	string ProductName,
	string Tagline,
	string Version,
	SafeClientContext Client,
	string Runtime);
