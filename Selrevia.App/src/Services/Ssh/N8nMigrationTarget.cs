namespace Selrevia.App.Services.Ssh;

/// <summary>Immutable n8n migration target.</summary>
public sealed record N8nMigrationTarget(
	string CurrentVersion,
	string TargetVersion,
	string TargetDigest,
	string RunnerTargetDigest);
