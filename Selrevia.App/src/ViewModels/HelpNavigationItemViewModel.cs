/*
 * Represents one node of a help navigation tree, either a group or a topic entry, which can only
 * be built through the two factory methods. Groups start expanded and topics start collapsed.
 */
using ReactiveUI;

using Selrevia.App.Services.Help;

namespace Selrevia.App.ViewModels;

public sealed class HelpNavigationItemViewModel : ViewModelBase
{
	private bool isExpanded;

	private HelpNavigationItemViewModel(string id, string title, HelpTopic? topic, IReadOnlyList<HelpNavigationItemViewModel> children, bool isExpanded)
	{
		Id = id;
		Title = title;
		Topic = topic;
		Children = children;
		this.isExpanded = isExpanded;
	}

	public string Id { get; }

	public string Title { get; }

	public HelpTopic? Topic { get; }

	public IReadOnlyList<HelpNavigationItemViewModel> Children { get; }

	/// <summary>
	/// Groups have a null Topic, so this is false for them.
	/// </summary>
	public bool IsTopic => Topic is not null;

	public bool IsExpanded
	{
		get => isExpanded;
		// Raises a change notification only when the value differs, so bound views see each
		// toggle.
		set => this.RaiseAndSetIfChanged(ref isExpanded, value);
	}

	public static HelpNavigationItemViewModel Group(string id, string title, IReadOnlyList<HelpNavigationItemViewModel> children)
	{
		return new HelpNavigationItemViewModel(id, title, topic: null, children, isExpanded: true);
	}

	public static HelpNavigationItemViewModel TopicItem(HelpTopic topic, IReadOnlyList<HelpNavigationItemViewModel>? children = null)
	{
		// A null children list becomes empty, so Children is never null.
		return new HelpNavigationItemViewModel(topic.Id, topic.Title, topic, children ?? [], isExpanded: false);
	}
}
