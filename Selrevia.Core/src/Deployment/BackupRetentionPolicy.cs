/*
 * Validates backup retention for a schema version: Daily must be 1 to 3650 and Monthly 0 to 1200
 * in every accepted case. Version 3 needs AllCopiesForDays of 0, version 4 and later need 1 to 365
 * with Daily no shorter, and other versions and null fail.
 */
namespace Selrevia.Core.Deployment;

public static class BackupRetentionPolicy
{
    public const int MinimumAllCopiesDays = 1;
    public const int MaximumAllCopiesDays = 365;
    public const int MinimumDailyDays = 1;
    public const int MaximumDailyDays = 3650;
    public const int MinimumMonthlyMonths = 0;
    public const int MaximumMonthlyMonths = 1200;

    public static bool IsValid(BackupRetention? retention, int schemaVersion)
    {
        if (retention is null)
            return false;
        var timelineIsValid = retention.Daily is >= MinimumDailyDays and <= MaximumDailyDays
            && retention.Monthly is >= MinimumMonthlyMonths and <= MaximumMonthlyMonths;
        return schemaVersion switch
        {
            >= 4 => retention.AllCopiesForDays is >= MinimumAllCopiesDays and <= MaximumAllCopiesDays
                && retention.Daily >= retention.AllCopiesForDays && timelineIsValid,
            3 => retention.AllCopiesForDays == 0 && timelineIsValid,
            _ => false
        };
    }

    /// <summary>
    /// Example: (14, 7) gives 14, which meets the version 4 rule that Daily is at least
    /// AllCopiesForDays.
    /// </summary>
    public static int NormalizeDailyDays(int allCopiesForDays, int dailyDays) => Math.Max(allCopiesForDays, dailyDays);
}
