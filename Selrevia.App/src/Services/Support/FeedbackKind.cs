namespace Selrevia.App.Services.Support;

/// <summary>
/// Kind of feedback sent by the person using the application.
/// </summary>
public enum FeedbackKind
{
    /// <summary>An error report.</summary>
    Error,

    /// <summary>A suggestion.</summary>
    Suggestion,
}
