using System.Security.Cryptography;
using Selrevia.Core.Availability;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Keeps the secrets of an availability hub in the secret store as one JSON value under the
/// reference "availability-hub:&lt;hub id&gt;". The controller secret, the Uptime Kuma user name and
/// its password are random values made here; notification secrets are the channel tokens and
/// passwords the user enters.
/// </summary>
internal sealed class AvailabilityHubSecretService(ISecretStore secretStore) : IAvailabilityHubSecretService
{
	private const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

	private readonly ISecretStore _secretStore = secretStore;
	private readonly Lock _gate = new();

	/// <inheritdoc />
	public AvailabilityHubSecrets GetOrCreate(string hubId)
	{
		lock (_gate)
		{
			if (TryGet(hubId, out var existing))
			{
				return existing;
			}

			var created = CreateSecrets(notificationSecrets: null);
			Write(hubId, created);
			return created;
		}
	}

	/// <summary>
	/// Makes a new controller secret, Kuma user name and Kuma password. The notification secrets
	/// belong to the user's channels (a bot token, an SMTP password) and are kept.
	/// </summary>
	public AvailabilityHubSecrets Rotate(string hubId)
	{
		lock (_gate)
		{
			var notificationSecrets = TryGet(hubId, out var existing) ? existing.NotificationSecrets : null;
			var rotated = CreateSecrets(notificationSecrets);
			Write(hubId, rotated);
			return rotated;
		}
	}

	/// <inheritdoc />
	public bool TryGet(string hubId, out AvailabilityHubSecrets secrets) =>
		SecretJson.TryRead(_secretStore, Reference(hubId), out secrets);

	/// <summary>
	/// Stores the secret of one channel, replacing the one with the same channel id. A hub without
	/// secrets gets its generated secrets first.
	/// </summary>
	public void SaveNotificationSecret(string hubId, AvailabilityNotificationSecret secret)
	{
		ArgumentNullException.ThrowIfNull(secret);
		lock (_gate)
		{
			var secrets = GetOrCreate(hubId);
			var notificationSecrets = (secrets.NotificationSecrets ?? [])
				.Where(item => !string.Equals(item.ChannelId, secret.ChannelId, StringComparison.Ordinal))
				.Append(secret)
				.ToArray();
			Write(hubId, secrets with { NotificationSecrets = notificationSecrets });
		}
	}

	/// <inheritdoc />
	public void RemoveNotificationSecret(string hubId, string channelId)
	{
		lock (_gate)
		{
			if (!TryGet(hubId, out var secrets) || secrets.NotificationSecrets is not { Count: > 0 } notificationSecrets)
			{
				return;
			}

			var remaining = notificationSecrets
				.Where(item => !string.Equals(item.ChannelId, channelId, StringComparison.Ordinal))
				.ToArray();
			if (remaining.Length != notificationSecrets.Count)
			{
				Write(hubId, secrets with { NotificationSecrets = remaining });
			}
		}
	}

	/// <inheritdoc />
	public void Remove(string hubId) => _secretStore.Remove(Reference(hubId));

	private static AvailabilityHubSecrets CreateSecrets(IReadOnlyList<AvailabilityNotificationSecret>? notificationSecrets) =>
		new(
			RandomNumberGenerator.GetString(Alphanumeric, 48),
			"selrevia-" + RandomNumberGenerator.GetHexString(8, lowercase: true),
			RandomNumberGenerator.GetString(Alphanumeric, 40),
			notificationSecrets);

	private void Write(string hubId, AvailabilityHubSecrets secrets) =>
		_secretStore.Set(Reference(hubId), SecretJson.Serialize(secrets));

	private static string Reference(string hubId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(hubId);
		return "availability-hub:" + hubId;
	}
}
