namespace Selrevia.App.Validation;

/// <summary>
/// Rules for the text of a feedback report: a description of 10 to 4000 characters and an
/// optional contact of at most 254 characters on one line.
/// </summary>
public static class SupportMessageValidation
{
	public const int MinimumDescriptionLength = 10;
	public const int MaximumDescriptionLength = 4000;
	public const int MaximumContactLength = 254;

	public static bool IsValidDescription(string? description)
	{
		var normalized = Normalize(description);
		return normalized.Length is >= MinimumDescriptionLength and <= MaximumDescriptionLength;
	}

	public static bool IsValidContact(string? contact)
	{
		var normalized = Normalize(contact);
		return normalized.Length <= MaximumContactLength && !normalized.Any(char.IsControl);
	}

	/// <summary>Trims the text and turns every line break into "\n"; null becomes empty.</summary>
	public static string Normalize(string? text) =>
		(text ?? string.Empty).Trim().ReplaceLineEndings("\n");
}
