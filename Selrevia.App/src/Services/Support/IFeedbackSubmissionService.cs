namespace Selrevia.App.Services.Support;

/// <summary>
/// Submits feedback.
/// </summary>
public interface IFeedbackSubmissionService
{
    /// <summary>Gets whether feedback submission is configured.</summary>
    bool IsConfigured { get; }

    /// <summary>Submits one feedback entry.</summary>
    Task<FeedbackReceipt> SubmitAsync(FeedbackSubmission submission, CancellationToken cancellationToken = default);
}
