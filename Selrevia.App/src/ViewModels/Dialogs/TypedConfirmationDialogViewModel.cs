/*
 * Keeps the typed text and raises CanConfirm again on each change, so the confirm button follows
 * the comparison with the prompt's expected text. The hint formats that expected text into a
 * localized sentence.
 */
using System.Globalization;
using ReactiveUI;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Confirms an irreversible step only once the expected text is typed exactly.
/// </summary>
public sealed class TypedConfirmationDialogViewModel(TypedConfirmationPrompt prompt, ILocalizationService localization) : ReactiveObject
{
	private string _text = string.Empty;

	public TypedConfirmationPrompt Prompt { get; } = prompt;

	public string Hint => string.Format(CultureInfo.CurrentCulture, localization["TypedConfirmationHint"], Prompt.ExpectedText);

	public string Text
	{
		get => _text;
		set
		{
			this.RaiseAndSetIfChanged(ref _text, value);
			this.RaisePropertyChanged(nameof(CanConfirm));
		}
	}

	/// <summary>
	/// The comparison is ordinal, so "Abc" does not match "abc", and no trimming is applied.
	/// </summary>
	public bool CanConfirm => string.Equals(Text, Prompt.ExpectedText, StringComparison.Ordinal);

	public bool ConfirmResult => true;

	public bool CancelResult => false;
}
