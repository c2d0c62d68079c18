using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Selrevia.App.Services.Localization;

/// <summary>
/// Looks texts up in the string tables shipped as embedded resources ("Strings.&lt;culture&gt;.json",
/// a flat JSON object of key and text). English is the only table today and the fallback for
/// every key; a key without a text returns the key itself.
/// </summary>
internal sealed class LocalizationService : ILocalizationService
{
	private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

	private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> _tables;
	private readonly IReadOnlyDictionary<string, string> _fallback;
	private IReadOnlyDictionary<string, string> _current;

	/// <summary>Loads the string tables of every supported culture.</summary>
	public LocalizationService()
	{
		SupportedCultures = [English];
		_tables = SupportedCultures.ToDictionary(
			culture => culture.Name,
			culture => LoadTable(culture),
			StringComparer.OrdinalIgnoreCase);
		_fallback = _tables[English.Name];
		_current = _fallback;
		CurrentCulture = English;
	}

	/// <inheritdoc />
	public event EventHandler? CultureChanged;

	/// <inheritdoc />
	public CultureInfo CurrentCulture { get; private set; }

	/// <inheritdoc />
	public IReadOnlyList<CultureInfo> SupportedCultures { get; }

	/// <inheritdoc />
	public string this[string key] =>
		_current.TryGetValue(key, out var text) || _fallback.TryGetValue(key, out text)
			? text
			: key;

	/// <summary>
	/// Switches to the supported culture of the same name or language; any other culture falls back
	/// to English. Raises <see cref="CultureChanged"/> when the active culture changes.
	/// </summary>
	public void SetCulture(CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(culture);
		var selected = SupportedCultures.FirstOrDefault(supported => supported.Name == culture.Name)
			?? SupportedCultures.FirstOrDefault(supported => supported.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName)
			?? English;
		if (Equals(selected, CurrentCulture))
		{
			return;
		}

		CurrentCulture = selected;
		_current = _tables[selected.Name];
		CultureChanged?.Invoke(this, EventArgs.Empty);
	}

	private static IReadOnlyDictionary<string, string> LoadTable(CultureInfo culture)
	{
		var resourceName = $"Strings.{culture.Name}.json";
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
			?? throw new InvalidOperationException($"The string table {resourceName} is not embedded.");
		return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
			?? throw new InvalidOperationException($"The string table {resourceName} is empty.");
	}
}
