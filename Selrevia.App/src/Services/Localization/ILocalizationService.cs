using System.Globalization;

namespace Selrevia.App.Services.Localization;

/// <summary>
/// Supplies reviewed application text and notifies user-interface bindings when the language changes.
/// The current English implementation is also the fallback for every future culture.
/// </summary>
public interface ILocalizationService
{
    /// <summary>Gets the active language.</summary>
    CultureInfo CurrentCulture { get; }

    /// <summary>Gets the languages selectable by the person using the app.</summary>
    IReadOnlyList<CultureInfo> SupportedCultures { get; }

    /// <summary>Raised after the active culture has changed.</summary>
    event EventHandler? CultureChanged;

    /// <summary>Gets reviewed text by stable key without creating a user-interface data source.</summary>
    string this[string key] { get; }

    /// <summary>Changes the language for new and already-bound user-interface strings.</summary>
    void SetCulture(CultureInfo culture);
}
