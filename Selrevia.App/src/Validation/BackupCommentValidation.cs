namespace Selrevia.App.Validation;

/// <summary>
/// Rules for the comment stored with a manual backup: one line of at most 200 characters with no
/// control characters. An empty comment is allowed.
/// </summary>
public static class BackupCommentValidation
{
	public const int MaximumLength = 200;

	public static bool IsValid(string comment)
	{
		var normalized = Normalize(comment);
		return normalized.Length <= MaximumLength && !normalized.Any(char.IsControl);
	}

	/// <summary>Trims the comment; null becomes empty.</summary>
	public static string Normalize(string? comment) => comment?.Trim() ?? string.Empty;
}
