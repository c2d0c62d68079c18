namespace Selrevia.Core.Deployment;

/// <summary>
/// Backup repository reference plus schedule and retention.
/// </summary>
public sealed record BackupConfiguration
{
    /// <summary>Creates a new <see cref="BackupConfiguration"/>.</summary>
    public BackupConfiguration(bool Enabled, BackupRepository? Repository, string? Schedule, BackupRetention? Retention)
    {
        // Enabled, Repository, Schedule and Retention are independent: Enabled can be true while
        // the other three are null, so consumers must check each before use.
        this.Enabled = Enabled;
        this.Repository = Repository;
        this.Schedule = Schedule;
        this.Retention = Retention;
    }

    /// <summary>Whether backups are enabled.</summary>
    public bool Enabled { get; init; }
    /// <summary>The backup repository reference; see <see cref="BackupRepository"/>.</summary>
    public BackupRepository? Repository { get; init; }
    /// <summary>Schedule expression for backups.</summary>
    public string? Schedule { get; init; }
    /// <summary>Retention counts; see <see cref="BackupRetention"/>.</summary>
    public BackupRetention? Retention { get; init; }

    /// <summary>
    /// Deconstructs the record into its constructor parts.
    /// </summary>
    public void Deconstruct(out bool Enabled, out BackupRepository? Repository, out string? Schedule, out BackupRetention? Retention)
    {
        // Order matches the constructor so positional deconstruction and construction stay
        // interchangeable.
        Enabled = this.Enabled;
        Repository = this.Repository;
        Schedule = this.Schedule;
        Retention = this.Retention;
    }
}
