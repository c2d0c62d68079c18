namespace Selrevia.Core.Deployment;

/// <summary>
/// How long backups are kept: every copy for AllCopiesForDays days, then one a day for Daily days
/// and one a month for Monthly months. BackupRetentionPolicy holds the accepted ranges.
/// </summary>
public sealed record BackupRetention(int AllCopiesForDays, int Daily, int Monthly);
