using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrevia.Core.Deployment;

/// <summary>
/// An S3-compatible bucket. The values are held under their own names because the base record
/// exposes Endpoint, Bucket and Region for every repository type.
/// </summary>
public sealed record S3BackupRepository : BackupRepository
{
    /// <summary>Creates an S3 repository description.</summary>
    public S3BackupRepository(string Endpoint, string Bucket, string Region)
    {
        EndpointValue = Endpoint;
        BucketValue = Bucket;
        RegionValue = Region;
    }

    /// <inheritdoc />
    public override string Type => "S3";

    /// <summary>Endpoint URL.</summary>
    public string EndpointValue { get; init; }

    /// <summary>Bucket name.</summary>
    public string BucketValue { get; init; }

    /// <summary>Region name.</summary>
    public string RegionValue { get; init; }
}

/// <summary>
/// A folder on an SFTP server. Profile is "synology" or "other", NetworkMode "tailscale" or
/// "direct"; the host key algorithm and fingerprint are both set or both blank.
/// </summary>
public sealed record SftpBackupRepository(
    string Profile,
    string Host,
    int Port,
    string User,
    string Path,
    string NetworkMode,
    string? HostKeyAlgorithm = null,
    string? AcceptedHostFingerprint = null) : BackupRepository
{
    /// <inheritdoc />
    public override string Type => "SFTP";
}

/// <summary>
/// Writes a repository as one camelCase object with a "type" of "s3" or "sftp" and reads it back;
/// an unknown type is a JsonException.
/// </summary>
public sealed class BackupRepositoryJsonConverter : JsonConverter<BackupRepository>
{
    /// <inheritdoc />
    public override BackupRepository Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return Text("type") switch
        {
            "s3" => new S3BackupRepository(Text("endpoint") ?? string.Empty, Text("bucket") ?? string.Empty, Text("region") ?? string.Empty),
            "sftp" => new SftpBackupRepository(
                Text("profile") ?? string.Empty,
                Text("host") ?? string.Empty,
                root.TryGetProperty("port", out var port) && port.TryGetInt32(out var number) ? number : 0,
                Text("user") ?? string.Empty,
                Text("path") ?? string.Empty,
                Text("networkMode") ?? string.Empty,
                Text("hostKeyAlgorithm"),
                Text("acceptedHostFingerprint")),
            var type => throw new JsonException($"Unsupported backup repository type: {type}.")
        };
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, BackupRepository value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            case S3BackupRepository s3:
                writer.WriteString("type", "s3");
                writer.WriteString("endpoint", s3.EndpointValue);
                writer.WriteString("bucket", s3.BucketValue);
                writer.WriteString("region", s3.RegionValue);
                break;
            case SftpBackupRepository sftp:
                writer.WriteString("type", "sftp");
                writer.WriteString("profile", sftp.Profile);
                writer.WriteString("host", sftp.Host);
                writer.WriteNumber("port", sftp.Port);
                writer.WriteString("user", sftp.User);
                writer.WriteString("path", sftp.Path);
                writer.WriteString("networkMode", sftp.NetworkMode);
                writer.WriteString("hostKeyAlgorithm", sftp.HostKeyAlgorithm);
                writer.WriteString("acceptedHostFingerprint", sftp.AcceptedHostFingerprint);
                break;
            default:
                throw new JsonException($"Unsupported backup repository type: {value.Type}.");
        }

        writer.WriteEndObject();
    }
}
