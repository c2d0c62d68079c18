/*
 * Checks that every public static field of HelpTopicIds, plus "s3-storage", opens a topic through
 * ContextHelpService with a title, a body, and no leading '#'. An unknown id must throw
 * KeyNotFoundException. The recording dialog stub captures each help prompt, and its other dialog
 * methods throw, so any other dialog fails the test.
 */
using System.Globalization;
using System.Reflection;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;

namespace Selrevia.App.Tests;

public sealed class ContextHelpTests
{
    private readonly EmbeddedHelpContentService _content = new();

    [Fact]
    public async Task EveryTopicIdTheCodeUsesOpensATopicWithTitleAndText()
    {
        // Reflection reads each field's value and casts it to string. "s3-storage" is appended
        // because it is not among those fields.
        var ids = typeof(HelpTopicIds).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (string)field.GetValue(null)!)
            .Append("s3-storage")
            .ToArray();
        var dialogs = new RecordingDialogService();
        var service = new ContextHelpService(_content, new LocalizationService(), dialogs);

        foreach (var id in ids)
        {
            await service.ShowAsync(id);
        }

        // Sequence equality requires exactly one prompt per id, in the order the ids were shown.
        Assert.Equal(ids, dialogs.Prompts.Select(prompt => prompt.TopicId));
        Assert.All(dialogs.Prompts, prompt =>
        {
            Assert.False(string.IsNullOrWhiteSpace(prompt.Title), prompt.TopicId);
            Assert.False(string.IsNullOrWhiteSpace(prompt.Markdown), prompt.TopicId);
            // The body must not begin with a '#' character.
            Assert.False(prompt.Markdown.StartsWith('#'), prompt.TopicId);
        });
    }

    [Fact]
    public void UnknownTopicIdThrowsKeyNotFound()
    {
        Assert.Throws<KeyNotFoundException>(() => _content.GetTopic("no-such-topic", CultureInfo.GetCultureInfo("de-DE")));
    }

    private sealed class RecordingDialogService : IUserDialogService
    {
        public List<ContextHelpPrompt> Prompts { get; } = [];

        public Task ShowInformationAsync(string title, string message) => throw new InvalidOperationException(title);

        public Task ShowErrorAsync(string title, string message) => throw new InvalidOperationException(title);

        public Task<bool> ShowConfirmationAsync(string title, string message) => throw new InvalidOperationException(title);

        public Task ShowContextHelpAsync(ContextHelpPrompt prompt)
        {
            Prompts.Add(prompt);
            return Task.CompletedTask;
        }
    }
}
