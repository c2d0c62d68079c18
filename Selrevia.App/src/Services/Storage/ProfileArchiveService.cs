/*
 * Encrypts and decrypts a portable copy of every saved profile. ExportAsync collects the server,
 * S3 and SFTP profiles and their secrets through CollectProfiles, turns the list into JSON,
 * encrypts it under a key derived from the password, and writes the envelope. InspectAsync and
 * ImportAsync both go through ReadAsync, which checks the envelope, derives the key again from the
 * stored salt, decrypts, and rejects content that IsComplete refuses. Both then compare the
 * archived ids with the saved ones in CountNewAndUpdated. Import writes each profile through its
 * own profile service, and failures from those services or the secret store surface as
 * ProfileArchiveException with the Persistence failure.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selrevia.App.Services.Security;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Exports every server, S3 and SFTP profile with its secrets into one password-protected archive
/// and imports such an archive again.
/// </summary>
/// <remarks>
/// The archive is a JSON envelope: format name, version, a random salt and nonce, and the
/// AES-256-GCM ciphertext and tag of the JSON profile list. The key is PBKDF2-SHA256 of the
/// password and the salt. The format name and version are authenticated with the data, so neither
/// can be changed without the password.
/// </remarks>
internal sealed class ProfileArchiveService(
	IServerProfileService serverProfiles,
	IS3StorageProfileService s3Profiles,
	ISftpStorageProfileService sftpProfiles) : IProfileArchiveService
{
	/// <summary>
	/// This name is written into each envelope and into the associated data. Changing it makes
	/// every existing archive fail the format check in ReadAsync.
	/// </summary>
	private const string FormatName = "selrevia-profile-archive";
	private const int CurrentVersion = 1;
	/// <summary>
	/// ReadAsync derives the key with this constant, not with a value stored in the archive, so
	/// changing it makes older archives fail to decrypt unless CurrentVersion changes as well.
	/// </summary>
	private const int KeyDerivationIterations = 600_000;
	/// <summary>
	/// ReadAsync rejects any envelope whose salt, nonce or tag length differs from these sizes. The
	/// 32-byte key selects AES-256.
	/// </summary>
	private const int SaltSize = 16;
	private const int KeySize = 32;
	private const int NonceSize = 12;
	private const int TagSize = 16;

	/// <summary>
	/// The web defaults give camelCase property names and case-insensitive reading, and the byte
	/// arrays of the envelope are written as Base64 strings.
	/// </summary>
	private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
	{
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
	};

	private readonly IServerProfileService _serverProfiles = serverProfiles;
	private readonly IS3StorageProfileService _s3Profiles = s3Profiles;
	private readonly ISftpStorageProfileService _sftpProfiles = sftpProfiles;

	/// <inheritdoc />
	public ProfileArchiveSummary GetExportSummary() =>
		new(_serverProfiles.GetAll().Count, _s3Profiles.GetAll().Count, _sftpProfiles.GetAll().Count);

	/// <summary>
	/// Writes the archive. A profile whose saved secret cannot be read fails with
	/// <see cref="ProfileArchiveFailure.MissingSecret"/>; a server profile that never kept its
	/// secret is exported without one.
	/// </summary>
	public async Task ExportAsync(Stream output, string password, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(output);
		ArgumentException.ThrowIfNullOrEmpty(password);
		// The payload holds every secret in plain text, so it is zeroed as soon as it has been
		// encrypted.
		var payload = JsonSerializer.SerializeToUtf8Bytes(CollectProfiles(), SerializerOptions);
		var salt = RandomNumberGenerator.GetBytes(SaltSize);
		// Each export draws a fresh salt and nonce, so each archive gets its own key and a nonce
		// is never reused under one key.
		var nonce = RandomNumberGenerator.GetBytes(NonceSize);
		// PBKDF2 with 600,000 rounds is CPU-bound work, so it runs off the caller's thread. The
		// token only stops the work from starting.
		var key = await Task.Run(() => DeriveKey(password, salt), cancellationToken);
		// GCM ciphertext has the same length as the plain text, and the tag is kept apart from it.
		var ciphertext = new byte[payload.Length];
		var tag = new byte[TagSize];
		using (var aes = new AesGcm(key, tag.Length))
		{
			// For version 1 the associated data is the UTF-8 bytes of
			// "selrevia-profile-archive:1". It is authenticated but not stored, so ReadAsync
			// rebuilds it from the envelope's version.
			aes.Encrypt(nonce, payload, ciphertext, tag, AssociatedData(CurrentVersion));
		}

		CryptographicOperations.ZeroMemory(payload);
		CryptographicOperations.ZeroMemory(key);
		var envelope = new ArchiveEnvelope(FormatName, CurrentVersion, salt, nonce, ciphertext, tag);
		try
		{
			await JsonSerializer.SerializeAsync(output, envelope, SerializerOptions, cancellationToken);
			await output.FlushAsync(cancellationToken);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// Only I/O and access failures are translated; a cancellation reaches the caller as it
			// is.
			throw new ProfileArchiveException(ProfileArchiveFailure.Persistence, exception);
		}
	}

	/// <summary>
	/// Reads the archive and tells what importing it would do, without changing anything.
	/// </summary>
	public async Task<ProfileArchivePreview> InspectAsync(Stream input, string password, CancellationToken cancellationToken = default)
	{
		var content = await ReadAsync(input, password, cancellationToken);
		// ReadAsync throws for any archive it cannot open, so counting only happens for valid
		// content.
		var (newProfiles, updatedProfiles) = CountNewAndUpdated(content);
		return new ProfileArchivePreview(Summarize(content), content.CreatedAt, newProfiles, updatedProfiles);
	}

	/// <summary>
	/// Adds every profile of the archive, or replaces the saved profile with the same id, with its
	/// secrets.
	/// </summary>
	public async Task<ProfileArchiveImportResult> ImportAsync(Stream input, string password, CancellationToken cancellationToken = default)
	{
		var content = await ReadAsync(input, password, cancellationToken);
		// The counts are taken before saving; afterwards every archived id would already exist and
		// count as updated.
		var (newProfiles, updatedProfiles) = CountNewAndUpdated(content);
		try
		{
			foreach (var server in content.ServerProfiles)
			{
				var profile = server.Profile;
				// A server archived without a secret is saved with an empty secret and
				// rememberSecret false, so it comes back without a kept secret.
				_serverProfiles.Save(
					new VerifiedServerProfile(
						profile.Id,
						profile.Name,
						profile.Host,
						profile.SshPort,
						profile.User,
						profile.HostKeyAlgorithm,
						profile.AcceptedHostFingerprint),
					server.Secret ?? string.Empty,
					rememberSecret: server.Secret is not null);
			}

			foreach (var s3 in content.S3StorageProfiles)
			{
				var profile = s3.Profile;
				_s3Profiles.Save(
					new S3StorageProfileInput(profile.Id, profile.Name, profile.Endpoint, profile.Bucket, profile.Region, profile.Provider),
					s3.Credentials);
			}

			foreach (var sftp in content.SftpStorageProfiles)
			{
				var profile = sftp.Profile;
				_sftpProfiles.Save(
					new SftpStorageProfileInput(
						profile.Id,
						profile.Name,
						profile.Profile,
						profile.Host,
						profile.Port,
						profile.User,
						profile.Path,
						profile.NetworkMode,
						profile.HostKeyAlgorithm,
						profile.AcceptedHostFingerprint),
					sftp.Credentials);
			}
		}
		catch (Exception exception) when (exception is ServerProfilePersistenceException
			or S3StorageProfilePersistenceException
			or SftpStorageProfilePersistenceException
			or SecretStoreException)
		{
			// Profiles saved before the failing one stay saved; nothing is rolled back.
			throw new ProfileArchiveException(ProfileArchiveFailure.Persistence, exception);
		}

		return new ProfileArchiveImportResult(Summarize(content), newProfiles, updatedProfiles);
	}

	private ArchiveContent CollectProfiles()
	{
		try
		{
			var servers = _serverProfiles.GetAll()
				.Select(profile =>
				{
					if (!profile.HasSavedSecret)
					{
						return new ArchivedServerProfile(profile, null);
					}

					// The exception thrown inside Select surfaces during ToArray and passes the
					// catch below, which only handles SecretStoreException.
					return _serverProfiles.TryGetSecret(profile.Id, out var secret)
						? new ArchivedServerProfile(profile, secret)
						: throw new ProfileArchiveException(ProfileArchiveFailure.MissingSecret);
				})
				.ToArray();
			var s3 = _s3Profiles.GetAll()
				.Select(profile => _s3Profiles.TryGetCredentials(profile.Id, out var credentials)
					? new ArchivedS3StorageProfile(profile, credentials)
					: throw new ProfileArchiveException(ProfileArchiveFailure.MissingSecret))
				.ToArray();
			var sftp = _sftpProfiles.GetAll()
				.Select(profile => _sftpProfiles.TryGetCredentials(profile.Id, out var credentials)
					? new ArchivedSftpStorageProfile(profile, credentials)
					: throw new ProfileArchiveException(ProfileArchiveFailure.MissingSecret))
				.ToArray();
			// This UTC timestamp is what InspectAsync reports as the archive's creation time.
			return new ArchiveContent(DateTimeOffset.UtcNow, servers, s3, sftp);
		}
		catch (SecretStoreException exception)
		{
			throw new ProfileArchiveException(ProfileArchiveFailure.MissingSecret, exception);
		}
	}

	private static async Task<ArchiveContent> ReadAsync(Stream input, string password, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(input);
		ArgumentException.ThrowIfNullOrEmpty(password);
		ArchiveEnvelope envelope;
		try
		{
			// A JSON literal null deserializes to null and is treated as invalid data.
			envelope = await JsonSerializer.DeserializeAsync<ArchiveEnvelope>(input, SerializerOptions, cancellationToken)
				?? throw new ProfileArchiveException(ProfileArchiveFailure.InvalidData);
		}
		catch (Exception exception) when (exception is JsonException or NotSupportedException or IOException)
		{
			throw new ProfileArchiveException(ProfileArchiveFailure.InvalidData, exception);
		}

		// The format is checked before the version, so a file that is not an archive gives
		// InvalidData rather than UnsupportedVersion.
		if (envelope.Format != FormatName)
		{
			throw new ProfileArchiveException(ProfileArchiveFailure.InvalidData);
		}

		if (envelope.Version != CurrentVersion)
		{
			throw new ProfileArchiveException(ProfileArchiveFailure.UnsupportedVersion);
		}

		// These patterns also reject arrays that are missing from the JSON and therefore null.
		if (envelope.Salt is not { Length: SaltSize }
			|| envelope.Nonce is not { Length: NonceSize }
			|| envelope.Tag is not { Length: TagSize }
			|| envelope.Ciphertext is null)
		{
			throw new ProfileArchiveException(ProfileArchiveFailure.InvalidData);
		}

		var key = await Task.Run(() => DeriveKey(password, envelope.Salt), cancellationToken);
		var payload = new byte[envelope.Ciphertext.Length];
		try
		{
			using var aes = new AesGcm(key, envelope.Tag.Length);
			// A wrong password and altered bytes both fail the tag check in the same way, which is
			// why they share one failure kind.
			aes.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, payload, AssociatedData(envelope.Version));
		}
		catch (AuthenticationTagMismatchException exception)
		{
			throw new ProfileArchiveException(ProfileArchiveFailure.InvalidPasswordOrCorrupted, exception);
		}
		finally
		{
			// The key is zeroed whether decryption succeeds or fails.
			CryptographicOperations.ZeroMemory(key);
		}

		try
		{
			var content = JsonSerializer.Deserialize<ArchiveContent>(payload, SerializerOptions);
			// Passing IsComplete lets CountNewAndUpdated, Summarize and ImportAsync read Profile
			// and Id without null checks.
			return content is not null && IsComplete(content)
				? content
				: throw new ProfileArchiveException(ProfileArchiveFailure.InvalidData);
		}
		catch (JsonException exception)
		{
			throw new ProfileArchiveException(ProfileArchiveFailure.InvalidData, exception);
		}
		finally
		{
			// This runs even when deserialization throws, so the plain text never outlives this
			// method.
			CryptographicOperations.ZeroMemory(payload);
		}
	}

	/// <summary>
	/// Every profile needs an id, and a server profile that says it kept its secret carries it.
	/// </summary>
	private static bool IsComplete(ArchiveContent content) =>
		content.ServerProfiles is not null
		&& content.S3StorageProfiles is not null
		&& content.SftpStorageProfiles is not null
		&& content.ServerProfiles.All(server =>
			server?.Profile is { } profile
			&& !string.IsNullOrWhiteSpace(profile.Id)
			&& (server.Secret is not null || !profile.HasSavedSecret))
		&& content.S3StorageProfiles.All(s3 =>
			s3?.Profile is { } profile && !string.IsNullOrWhiteSpace(profile.Id) && s3.Credentials is not null)
		&& content.SftpStorageProfiles.All(sftp =>
			sftp?.Profile is { } profile && !string.IsNullOrWhiteSpace(profile.Id) && sftp.Credentials is not null);

	private (int NewProfiles, int UpdatedProfiles) CountNewAndUpdated(ArchiveContent content)
	{
		var serverIds = _serverProfiles.GetAll().Select(profile => profile.Id).ToHashSet(StringComparer.Ordinal);
		var s3Ids = _s3Profiles.GetAll().Select(profile => profile.Id).ToHashSet(StringComparer.Ordinal);
		var sftpIds = _sftpProfiles.GetAll().Select(profile => profile.Id).ToHashSet(StringComparer.Ordinal);
		var updated = content.ServerProfiles.Count(server => serverIds.Contains(server.Profile.Id))
			+ content.S3StorageProfiles.Count(s3 => s3Ids.Contains(s3.Profile.Id))
			+ content.SftpStorageProfiles.Count(sftp => sftpIds.Contains(sftp.Profile.Id));
		// Example: an archive with 3 server, 1 S3 and 2 SFTP profiles totals 6. If 2 of the server
		// ids are already saved, the result is 4 new and 2 updated.
		return (Summarize(content).Total - updated, updated);
	}

	private static ProfileArchiveSummary Summarize(ArchiveContent content) =>
		new(content.ServerProfiles.Count, content.S3StorageProfiles.Count, content.SftpStorageProfiles.Count);

	private static byte[] DeriveKey(string password, byte[] salt) =>
		Rfc2898DeriveBytes.Pbkdf2(password, salt, KeyDerivationIterations, HashAlgorithmName.SHA256, KeySize);

	/// <summary>
	/// This must give the same bytes at export and import, since any difference fails the tag
	/// check.
	/// </summary>
	private static byte[] AssociatedData(int version) => Encoding.UTF8.GetBytes($"{FormatName}:{version}");

	/// <summary>
	/// Each envelope field is checked in ReadAsync before any decryption is attempted.
	/// </summary>
	private sealed record ArchiveEnvelope(string Format, int Version, byte[] Salt, byte[] Nonce, byte[] Ciphertext, byte[] Tag);

	private sealed record ArchiveContent(
		DateTimeOffset CreatedAt,
		IReadOnlyList<ArchivedServerProfile> ServerProfiles,
		IReadOnlyList<ArchivedS3StorageProfile> S3StorageProfiles,
		IReadOnlyList<ArchivedSftpStorageProfile> SftpStorageProfiles);

	/// <summary>
	/// A null Secret means the server profile was exported without a kept secret.
	/// </summary>
	private sealed record ArchivedServerProfile(ServerProfileInfo Profile, string? Secret);

	private sealed record ArchivedS3StorageProfile(S3StorageProfileInfo Profile, S3StorageCredentials Credentials);

	private sealed record ArchivedSftpStorageProfile(SftpStorageProfileInfo Profile, SftpStorageCredentials Credentials);
}
