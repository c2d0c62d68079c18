namespace Selrevia.App.Services.Dialogs;

/// <summary>Transient in-memory additional help content selected from a page.</summary>
public sealed record ContextHelpPrompt(string TopicId, string Title, string Markdown);
