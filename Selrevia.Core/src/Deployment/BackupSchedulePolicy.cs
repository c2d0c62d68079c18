/*
 * Builds and checks backup schedules written as comma-separated HH:mm times within one day. Create
 * spreads a supported number of copies evenly from a start time. IsValid accepts a string only if
 * it is already in that compact form with 1 to 24 distinct times, and TryGetFirstRun reads back
 * the first entry.
 */
using System.Globalization;
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

public static class BackupSchedulePolicy
{
    private const int MinutesPerDay = 1440;
    private static readonly int[] SupportedFrequencies = [1, 2, 3, 4, 6, 8, 12, 24];
    public static IReadOnlyList<int> SupportedCopiesPerDay { get; } = Array.AsReadOnly(SupportedFrequencies);

    public static IReadOnlyList<string> Parse(string schedule) =>
        string.IsNullOrWhiteSpace(schedule)
            ? Array.Empty<string>()
            : schedule.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Spreads a start time evenly across one day.
    /// </summary>
    public static string Create(TimeSpan firstRun, int copiesPerDay)
    {
        if (!SupportedFrequencies.Contains(copiesPerDay))
            throw new ArgumentOutOfRangeException(nameof(copiesPerDay), copiesPerDay, "The backup frequency is not supported.");
        // Every supported frequency divides 1440 exactly, so 6 copies give 240 minutes with no
        // remainder.
        var intervalMinutes = MinutesPerDay / copiesPerDay;
        var firstRunMinutes = NormalizeDayMinutes(firstRun);
        return string.Join(',', Enumerable.Range(0, copiesPerDay).Select(index =>
        {
            // Times wrap past midnight and keep creation order: 22:30 with 4 copies gives
            // 22:30,04:30,10:30,16:30.
            var minutes = (firstRunMinutes + index * intervalMinutes) % MinutesPerDay;
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }));
    }

    public static bool IsValid(string schedule, int? expectedCopiesPerDay = null)
    {
        var times = Parse(schedule);
        // The final comparison rejects spaces or empty entries that Parse would drop, such as
        // "01:00, 13:00". The count here is not limited to the supported frequencies.
        return times.Count is >= 1 and <= 24
            && (expectedCopiesPerDay is null || times.Count == expectedCopiesPerDay.Value)
            && times.Distinct(StringComparer.Ordinal).Count() == times.Count
            && times.All(IsCanonicalTime)
            && string.Equals(schedule, string.Join(',', times), StringComparison.Ordinal);
    }

    public static bool TryGetFirstRun(string schedule, out TimeSpan firstRun) =>
        TimeSpan.TryParseExact(Parse(schedule).FirstOrDefault(), "hh\\:mm", CultureInfo.InvariantCulture, out firstRun);

    public static bool IsSupportedFrequency(int copiesPerDay) => SupportedFrequencies.Contains(copiesPerDay);

    private static bool IsCanonicalTime(string value) =>
        TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// Drops seconds and folds any span into one day: -30 minutes becomes 1410 (23:30), and 25
    /// hours becomes 60 (01:00).
    /// </summary>
    private static int NormalizeDayMinutes(TimeSpan value) => ((int)value.TotalMinutes % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
}
