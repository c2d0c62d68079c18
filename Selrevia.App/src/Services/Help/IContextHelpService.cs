namespace Selrevia.App.Services.Help;

/// <summary>
/// Shows a central help topic without forcing the attributed control to move focus.
/// </summary>
public interface IContextHelpService
{
    /// <summary>
    /// Opens the Help center on the requested topic.
    /// </summary>
    /// <param name="topicId">A stable topic identifier.</param>
    Task ShowAsync(string topicId);
}
