namespace Selrevia.App.Services.Storage;

/// <summary>
/// Stable identifiers of backup storage types.
/// </summary>
public static class BackupStorageTypeIds
{
    /// <summary>S3-compatible object storage.</summary>
    public const string S3 = "s3";

    /// <summary>SFTP storage.</summary>
    public const string Sftp = "sftp";
}
