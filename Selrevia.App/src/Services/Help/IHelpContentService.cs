using System.Globalization;

namespace Selrevia.App.Services.Help;

/// <summary>
/// Loads the culture-matched bundled help without depending on destination folders.
/// </summary>
public interface IHelpContentService
{
    /// <summary>
    /// Returns all application topics in curated navigation order.
    /// </summary>
    /// <param name="culture">The effective application culture.</param>
    IReadOnlyList<HelpTopic> GetTopics(CultureInfo culture);

    /// <summary>
    /// Returns one bundled help topic by its stable identifier.
    /// </summary>
    HelpTopic GetTopic(string topicId, CultureInfo culture);

    /// <summary>
    /// Returns the explicit context-help excerpt for one topic with a link to the complete topic.
    /// </summary>
    /// <param name="topicId">A stable topic identifier.</param>
    /// <param name="culture">The effective application culture.</param>
    string GetExcerpt(string topicId, CultureInfo culture);
}
