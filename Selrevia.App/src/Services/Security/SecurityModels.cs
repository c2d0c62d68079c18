#pragma warning disable SA1402
#pragma warning disable SA1649

namespace Selrevia.App.Services.Security;

/// <summary>The secrets of an S3 storage profile.</summary>
public sealed record S3StorageCredentials(string AccessKeyId, string SecretAccessKey, string RepositoryPassword);

/// <summary>The secrets of an SFTP storage profile.</summary>
public sealed record SftpStorageCredentials(string SftpPassword, string RepositoryPassword);

/// <summary>Thrown when the secret store cannot read or write a secret.</summary>
public sealed class SecretStoreException(string message, Exception? innerException = null)
	: Exception(message, innerException);
