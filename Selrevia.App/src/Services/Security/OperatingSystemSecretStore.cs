using System.Security.Cryptography;
using System.Text;
using ktsu.CredentialCache;
using ktsu.CredentialCache.Storage;
using ktsu.Semantics.Strings;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Keeps secrets in the operating system's credential store through ktsu.CredentialCache: the
/// Secret Service (libsecret) on Linux, Credential Manager on Windows, the Keychain on macOS.
/// When that store cannot be used (no libsecret, no running Secret Service), secrets are kept in
/// memory for this session only and are never written anywhere.
/// </summary>
internal sealed class OperatingSystemSecretStore : ISecretStore
{
	private const string ServiceName = "Selrevia";

	private readonly ICredentialStore _store;

	/// <summary>
	/// Uses the platform's credential store when it answers, otherwise the in-memory store.
	/// </summary>
	public OperatingSystemSecretStore()
		: this(SelectStore())
	{
	}

	/// <summary>Uses the given credential store.</summary>
	internal OperatingSystemSecretStore(ICredentialStore store)
	{
		ArgumentNullException.ThrowIfNull(store);
		_store = store;
	}

	/// <inheritdoc />
	public string BackendName => _store.Name;

	/// <inheritdoc />
	public bool TryGet(string reference, out string secret)
	{
		var persona = ToPersona(reference);
		try
		{
			if (_store.TryLoad(persona, out var credential) && credential is CredentialWithToken { Token: { } token })
			{
				secret = token.ToString();
				return true;
			}
		}
		catch (Exception exception) when (IsStoreFailure(exception))
		{
			throw new SecretStoreException("The secret could not be read from the secret store.", exception);
		}

		secret = string.Empty;
		return false;
	}

	/// <inheritdoc />
	public void Set(string reference, string secret)
	{
		ArgumentNullException.ThrowIfNull(secret);
		var persona = ToPersona(reference);
		try
		{
			_store.Save(persona, new CredentialWithToken { Token = SemanticString<CredentialToken>.Create(secret) });
		}
		catch (Exception exception) when (IsStoreFailure(exception))
		{
			throw new SecretStoreException("The secret could not be written to the secret store.", exception);
		}
	}

	/// <inheritdoc />
	public void Remove(string reference)
	{
		var persona = ToPersona(reference);
		try
		{
			_store.Remove(persona);
		}
		catch (Exception exception) when (IsStoreFailure(exception))
		{
			throw new SecretStoreException("The secret could not be removed from the secret store.", exception);
		}
	}

	/// <summary>
	/// The platform store fails only at its first use when its native library or service is
	/// missing, so one lookup decides whether it can be used.
	/// </summary>
	private static ICredentialStore SelectStore()
	{
		try
		{
			var store = CredentialStoreFactory.CreateDefault(ServiceName);
			store.TryLoad(ToPersona("selrevia-secret-store-probe"), out _);
			return store;
		}
		catch (Exception exception) when (IsStoreFailure(exception) || exception is PlatformNotSupportedException)
		{
			return new InMemoryCredentialStore();
		}
	}

	/// <summary>
	/// The same reference always gives the same persona: a GUID made from the SHA-256 of the
	/// reference, so the store's entry names do not show what the secret belongs to.
	/// </summary>
	private static PersonaGUID ToPersona(string reference)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(reference);
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(reference));
		return SemanticString<PersonaGUID>.Create(new Guid(hash.AsSpan(0, 16)).ToString("D"));
	}

	private static bool IsStoreFailure(Exception exception) =>
		exception is CredentialStoreException
			or DllNotFoundException
			or EntryPointNotFoundException
			or TypeInitializationException;
}
