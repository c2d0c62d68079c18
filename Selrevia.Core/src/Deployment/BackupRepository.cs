using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Immutable, abstract description of where backups are stored.
/// </summary>
[JsonConverter(typeof(BackupRepositoryJsonConverter))]
public abstract record BackupRepository
{
    /// <summary>
    /// Type name of the backup backend ("S3", …).
    /// </summary>
    [JsonIgnore]
    public abstract string Type { get; }

    /// <summary>Endpoint URL when <see cref="Type"/> is "S3"; empty otherwise.</summary>
    [JsonIgnore]
    public string Endpoint => this is S3BackupRepository s3 ? s3.EndpointValue : string.Empty;

    /// <summary>Bucket name when <see cref="Type"/> is "S3"; empty otherwise.</summary>
    [JsonIgnore]
    public string Bucket => this is S3BackupRepository s3 ? s3.BucketValue : string.Empty;

    /// <summary>Region name when <see cref="Type"/> is "S3"; empty otherwise.</summary>
    [JsonIgnore]
    public string Region => this is S3BackupRepository s3 ? s3.RegionValue : string.Empty;
}
