using System.Text.Json;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Reads and writes structured secrets as JSON values of the secret store.
/// </summary>
internal static class SecretJson
{
	private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

	/// <summary>Serializes a secret value.</summary>
	public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, SerializerOptions);

	/// <summary>
	/// Reads the value stored under <paramref name="reference"/>; a stored value that is not the
	/// expected JSON is a <see cref="SecretStoreException"/>.
	/// </summary>
	public static bool TryRead<T>(ISecretStore store, string reference, out T value)
		where T : class
	{
		if (!store.TryGet(reference, out var json))
		{
			value = null!;
			return false;
		}

		try
		{
			value = JsonSerializer.Deserialize<T>(json, SerializerOptions)
				?? throw new JsonException("The stored secret is empty.");
			return true;
		}
		catch (JsonException exception)
		{
			throw new SecretStoreException("The stored secret could not be read.", exception);
		}
	}
}
