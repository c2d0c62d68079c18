/*
 * Exercises the two backup validators: the schedule policy, which builds and checks a
 * comma-separated list of daily copy times, and the retention policy, whose rules depend on the
 * configuration schema version.
 */
using Selrevia.Core.Deployment;

namespace Selrevia.Core.Tests;

public sealed class BackupPolicyTests
{
    [Fact]
    public void ScheduleCreateSpreadsCopiesOverTheDayInCanonicalForm()
    {
        // Six copies split 24 hours into 4-hour steps starting at 01:30, which gives six times
        // ending at 21:30.
        var schedule = BackupSchedulePolicy.Create(new TimeSpan(1, 30, 0), 6);

        Assert.Equal("01:30,05:30,09:30,13:30,17:30,21:30", schedule);
        Assert.True(BackupSchedulePolicy.IsValid(schedule, 6));
        // The same six-entry string fails when four copies are expected, so the count must match
        // exactly.
        Assert.False(BackupSchedulePolicy.IsValid(schedule, 4));
        // A start before midnight wraps into the same day.
        Assert.Equal("23:30,11:30", BackupSchedulePolicy.Create(TimeSpan.FromMinutes(-30), 2));
        // Five copies over a day are refused outright.
        Assert.Throws<ArgumentOutOfRangeException>(() => BackupSchedulePolicy.Create(TimeSpan.Zero, 5));
    }

    [Fact]
    public void ScheduleIsValidRefusesNonCanonicalInput()
    {
        Assert.False(BackupSchedulePolicy.IsValid(""));
        // A space after the comma, a repeated time and hour 24 each fail, so only the exact form
        // that Create produces passes.
        Assert.False(BackupSchedulePolicy.IsValid("01:30, 13:30"));
        Assert.False(BackupSchedulePolicy.IsValid("01:30,01:30"));
        Assert.False(BackupSchedulePolicy.IsValid("24:00"));
    }

    [Fact]
    public void RetentionKeepAllWindowDependsOnTheSchemaVersion()
    {
        var withoutWindow = new BackupRetention(0, 30, 12);
        var withWindow = new BackupRetention(7, 30, 12);

        // Schema 3 accepts only a zero keep-all window and schema 4 requires a non-zero one, while
        // schema 2 rejects even the windowed retention.
        Assert.True(BackupRetentionPolicy.IsValid(withoutWindow, 3));
        Assert.False(BackupRetentionPolicy.IsValid(withWindow, 3));
        Assert.False(BackupRetentionPolicy.IsValid(withoutWindow, 4));
        Assert.True(BackupRetentionPolicy.IsValid(withWindow, 4));
        // From schema 4 the daily timeline must cover the keep-all window.
        Assert.False(BackupRetentionPolicy.IsValid(new BackupRetention(7, 3, 12), 4));
        Assert.False(BackupRetentionPolicy.IsValid(withWindow, 2));
    }
}
