/*
 * Builds the time-zone choices for deployment, keyed by IANA name and sorted ordinally. System
 * zones are normalized to IANA ids, empty ids are dropped, UTC is appended, and duplicates
 * collapse to their first occurrence. The local zone is added if missing, so the list always holds
 * UTC and the local zone. Offsets are sampled once, at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrevia.Core.Deployment;

public static class TimeZoneCatalog
{
    public static IReadOnlyList<TimeZoneOption> GetIanaTimeZoneOptions()
    {
        var now = DateTimeOffset.UtcNow;
        // UTC is appended after the system zones, so any system zone that normalizes to "UTC"
        // comes first in its group and keeps its own offset.
        var options = TimeZoneInfo.GetSystemTimeZones()
            .Select(timeZone => new TimeZoneOption(NormalizeToIana(timeZone.Id), timeZone.GetUtcOffset(now)))
            .Where(option => !string.IsNullOrWhiteSpace(option.Id))
            .Append(new TimeZoneOption("UTC", TimeSpan.Zero))
            .GroupBy(option => option.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(option => option.Id, StringComparer.Ordinal)
            .ToList();

        var localId = GetLocalIanaTimeZone();
        if (options.All(option => option.Id != localId))
        {
            options.Add(new TimeZoneOption(localId, TimeZoneInfo.Local.GetUtcOffset(now)));
            // The appended local zone would otherwise sit at the end, out of ordinal order.
            options.Sort((left, right) => StringComparer.Ordinal.Compare(left.Id, right.Id));
        }

        return options;
    }

    public static IReadOnlyList<string> GetIanaTimeZones()
    {
        return GetIanaTimeZoneOptions().Select(option => option.Id).ToArray();
    }

    public static string GetLocalIanaTimeZone()
    {
        return NormalizeToIana(TimeZoneInfo.Local.Id);
    }

    public static string NormalizeToIana(string timeZoneId)
    {
        // Any casing of "utc" is normalized to the exact id "UTC", which matches the entry added
        // by GetIanaTimeZoneOptions.
        if (string.Equals(timeZoneId, "UTC", StringComparison.OrdinalIgnoreCase))
        {
            return "UTC";
        }

        // Ids containing a slash are assumed to be IANA names already. Other ids are converted
        // from Windows ids where possible, and unconvertible ids pass through unchanged.
        if (timeZoneId.Contains('/', StringComparison.Ordinal))
        {
            return timeZoneId;
        }

        return TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZoneId, out var ianaId) ? ianaId : timeZoneId;
    }
}

// Represents a deployment time-zone choice. The identifier is the canonical IANA name;
// CurrentUtcOffset is only a live reading taken when the option was created.
public sealed record TimeZoneOption(string Id, TimeSpan CurrentUtcOffset)
{
    /// <summary>
    /// For example, Asia/Kolkata displays as "Asia/Kolkata (UTC+05:30)".
    /// </summary>
    public string DisplayName => Id + " (UTC" + FormatOffset(CurrentUtcOffset) + ")";

    public override string ToString()
    {
        return DisplayName;
    }

    private static string FormatOffset(TimeSpan offset)
    {
        // Duration drops the sign, so it is written separately. A zero offset shows as +00:00, and
        // −3.5 hours shows as −03:30.
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var magnitude = offset.Duration();

        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{sign}{magnitude.Hours:00}:{magnitude.Minutes:00}");
    }
}
