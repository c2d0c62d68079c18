using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;

namespace Selrevia.App.Services.Help;

/// <summary>
/// Shows a bundled help topic, in the application's current language, in the context help dialog.
/// </summary>
public sealed class ContextHelpService : IContextHelpService
{
	private readonly IHelpContentService _helpContent;
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogs;

	/// <summary>
	/// Initializes a new instance of the <see cref="ContextHelpService"/> class.
	/// </summary>
	/// <param name="helpContent">The bundled help topics.</param>
	/// <param name="localization">Supplies the current culture.</param>
	/// <param name="dialogs">Shows the context help dialog.</param>
	public ContextHelpService(
		IHelpContentService helpContent,
		ILocalizationService localization,
		IUserDialogService dialogs)
	{
		_helpContent = helpContent;
		_localization = localization;
		_dialogs = dialogs;
	}

	/// <summary>
	/// Shows the topic; an unknown id throws <see cref="KeyNotFoundException"/> from the help content.
	/// </summary>
	/// <param name="topicId">A stable topic identifier.</param>
	public Task ShowAsync(string topicId)
	{
		HelpTopic topic = _helpContent.GetTopic(topicId, _localization.CurrentCulture);
		return _dialogs.ShowContextHelpAsync(new ContextHelpPrompt(topic.Id, topic.Title, topic.Markdown));
	}
}
