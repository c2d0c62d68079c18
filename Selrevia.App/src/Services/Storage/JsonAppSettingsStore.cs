using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Keeps the application settings as one JSON file. Every update rewrites the whole file through a
/// temporary file that replaces the old one in a single rename, so a crash never leaves a
/// half-written settings file behind.
/// </summary>
internal sealed class JsonAppSettingsStore : IAppSettingsStore
{
	private static readonly JsonSerializerOptions SerializerOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
	};

	private readonly Lock _gate = new();
	private readonly string _path;
	private AppSettings _current;

	/// <summary>
	/// Uses the settings file of the application data folder (<see cref="AppDataPaths.Settings"/>).
	/// </summary>
	public JsonAppSettingsStore()
		: this(AppDataPaths.Settings)
	{
	}

	/// <summary>
	/// Uses the settings file at <paramref name="path"/>; a missing or unreadable file gives the
	/// default settings.
	/// </summary>
	internal JsonAppSettingsStore(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		_path = path;
		_current = Load(path);
	}

	/// <inheritdoc />
	public AppSettings Current
	{
		get
		{
			lock (_gate)
			{
				return _current;
			}
		}
	}

	/// <summary>
	/// Applies <paramref name="update"/> to the current settings and writes the result. Returns
	/// false, and keeps <see cref="Current"/> unchanged, when the file cannot be written.
	/// </summary>
	public bool Update(Func<AppSettings, AppSettings> update)
	{
		ArgumentNullException.ThrowIfNull(update);
		lock (_gate)
		{
			var updated = update(_current) ?? throw new InvalidOperationException("The settings update returned no settings.");
			if (!TryWrite(updated))
			{
				return false;
			}

			_current = updated;
			return true;
		}
	}

	private static AppSettings Load(string path)
	{
		try
		{
			using var stream = File.OpenRead(path);
			return JsonSerializer.Deserialize<AppSettings>(stream, SerializerOptions) ?? new AppSettings();
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
		{
			return new AppSettings();
		}
	}

	private bool TryWrite(AppSettings settings)
	{
		var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, SerializerOptions);
		var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
			using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				stream.Write(bytes);
				stream.Flush(flushToDisk: true);
			}

			File.Move(temporaryPath, _path, overwrite: true);
			return true;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			try
			{
				File.Delete(temporaryPath);
			}
			catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
			{
			}

			return false;
		}
	}
}
