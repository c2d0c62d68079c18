namespace Selrevia.App.Services.Help;

/// <summary>
/// One bundled help topic: a stable id, its title and its markdown text.
/// </summary>
public sealed record HelpTopic(string Id, string Title, string Markdown);
