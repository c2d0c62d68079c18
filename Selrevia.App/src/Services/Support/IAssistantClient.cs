namespace Selrevia.App.Services.Support;

/// <summary>
/// Asks the assistant a question.
/// </summary>
public interface IAssistantClient
{
    /// <summary>Gets whether the assistant is configured.</summary>
    bool IsConfigured { get; }

    /// <summary>Asks one question.</summary>
    Task<AssistantAnswer> AskAsync(AssistantQuestion question, CancellationToken cancellationToken = default);
}
