using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;

namespace Selrevia.App.Services.Help;

/// <summary>
/// Reads the help topics embedded in the application as "Help/&lt;culture&gt;/&lt;id&gt;.md" resources. Each file
/// starts with a "# Title" line; the rest is the topic's markdown. A topic missing in the requested culture falls
/// back to its neutral culture and then to English.
/// </summary>
public sealed class EmbeddedHelpContentService : IHelpContentService
{
	private const string ResourcePrefix = "Help/";
	private const string FallbackCulture = "en";

	/// <summary>Navigation order of the topics.</summary>
	private static readonly string[] TopicOrder =
	[
		HelpTopicIds.Purpose,
		HelpTopicIds.GettingStarted,
		HelpTopicIds.DesktopInstallation,
		HelpTopicIds.VpsBasics,
		HelpTopicIds.VpsRequirements,
		HelpTopicIds.PrepareVps,
		HelpTopicIds.DomainSetup,
		HelpTopicIds.HttpsCertificate,
		HelpTopicIds.ConnectionProfiles,
		HelpTopicIds.ServerProfiles,
		HelpTopicIds.ProfileArchive,
		HelpTopicIds.Installation,
		HelpTopicIds.InstallationComponents,
		HelpTopicIds.PostgreSql,
		HelpTopicIds.N8n,
		HelpTopicIds.Caddy,
		HelpTopicIds.Fail2ban,
		HelpTopicIds.Valkey,
		HelpTopicIds.Playwright,
		HelpTopicIds.Monitoring,
		HelpTopicIds.Qdrant,
		HelpTopicIds.Docling,
		HelpTopicIds.Gotenberg,
		HelpTopicIds.PlaywrightSharedBrowserContext,
		HelpTopicIds.FirstN8nStart,
		HelpTopicIds.ConnectExisting,
		HelpTopicIds.Management,
		HelpTopicIds.InstanceHealth,
		HelpTopicIds.Components,
		HelpTopicIds.AvailabilitySmtp,
		HelpTopicIds.AvailabilityTelegram,
		HelpTopicIds.ResourceCalculator,
		HelpTopicIds.BackupBasics,
		HelpTopicIds.BackupPassword,
		HelpTopicIds.BackupStorage,
		HelpTopicIds.S3Storage,
		HelpTopicIds.SynologyStorage,
		HelpTopicIds.SynologyPreparation,
		HelpTopicIds.SynologyTailscale,
		HelpTopicIds.SynologySftpAccess,
		HelpTopicIds.OtherSftpStorage,
		HelpTopicIds.OtherSftpPreparation,
		HelpTopicIds.OtherSftpNetwork,
		HelpTopicIds.OtherSftpAccess,
		HelpTopicIds.BackupSetup,
		HelpTopicIds.BackupSchedule,
		HelpTopicIds.Backup,
		HelpTopicIds.BackupManagement,
		HelpTopicIds.RestorePlanning,
		HelpTopicIds.RestoreDomain,
		HelpTopicIds.Restore,
		HelpTopicIds.WorkflowAfterRestore,
		HelpTopicIds.Updates,
		HelpTopicIds.DataAndSecurity,
		HelpTopicIds.ServerIdentity,
		HelpTopicIds.Troubleshooting,
		HelpTopicIds.OperationInterruption,
		HelpTopicIds.DiagnosticLog,
		HelpTopicIds.Feedback,
		HelpTopicIds.LegalInformation,
		HelpTopicIds.AssistantContextRetention,
		HelpTopicIds.PersonalDataRequests,
	];

	private readonly Assembly _assembly = typeof(EmbeddedHelpContentService).Assembly;

	/// <summary>Resource names by their normalized form ("Help/en/purpose.md").</summary>
	private readonly IReadOnlyDictionary<string, string> _resources;

	private readonly ConcurrentDictionary<string, HelpTopic> _loaded = new(StringComparer.Ordinal);

	/// <summary>
	/// Initializes a new instance of the <see cref="EmbeddedHelpContentService"/> class.
	/// </summary>
	public EmbeddedHelpContentService()
	{
		// Resource names keep the build machine's directory separator, so they are normalized once here.
		_resources = _assembly.GetManifestResourceNames()
			.Where(static name => name.Replace('\\', '/').StartsWith(ResourcePrefix, StringComparison.Ordinal))
			.ToDictionary(static name => name.Replace('\\', '/'), static name => name, StringComparer.Ordinal);
	}

	/// <inheritdoc />
	public IReadOnlyList<HelpTopic> GetTopics(CultureInfo culture) =>
		TopicOrder.Select(id => GetTopic(id, culture)).ToArray();

	/// <summary>
	/// Returns one bundled help topic by its stable identifier.
	/// </summary>
	/// <exception cref="KeyNotFoundException">No topic with this identifier is bundled.</exception>
	public HelpTopic GetTopic(string topicId, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(topicId);
		ArgumentNullException.ThrowIfNull(culture);
		string resourceName = FindResource(topicId, culture)
			?? throw new KeyNotFoundException($"No help topic '{topicId}' is bundled.");
		return _loaded.GetOrAdd(resourceName, name => Load(topicId, name));
	}

	/// <summary>
	/// Returns the first paragraph of the topic. The program has no separate help page yet, so the excerpt carries
	/// no link.
	/// </summary>
	/// <exception cref="KeyNotFoundException">No topic with this identifier is bundled.</exception>
	public string GetExcerpt(string topicId, CultureInfo culture)
	{
		string markdown = GetTopic(topicId, culture).Markdown;
		int end = markdown.IndexOf("\n\n", StringComparison.Ordinal);
		return end < 0 ? markdown : markdown[..end];
	}

	private string? FindResource(string topicId, CultureInfo culture)
	{
		foreach (string cultureName in new[] { culture.Name, culture.TwoLetterISOLanguageName, FallbackCulture })
		{
			if (cultureName.Length > 0
				&& _resources.TryGetValue($"{ResourcePrefix}{cultureName}/{topicId}.md", out string? resourceName))
			{
				return resourceName;
			}
		}

		return null;
	}

	private HelpTopic Load(string topicId, string resourceName)
	{
		using Stream stream = _assembly.GetManifestResourceStream(resourceName)!;
		using StreamReader reader = new(stream);
		string text = reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
		int lineEnd = text.IndexOf('\n');
		string firstLine = lineEnd < 0 ? text : text[..lineEnd];
		if (!firstLine.StartsWith("# ", StringComparison.Ordinal))
		{
			throw new InvalidDataException($"Help topic '{resourceName}' does not start with a '# ' title line.");
		}

		string markdown = lineEnd < 0 ? string.Empty : text[(lineEnd + 1)..].Trim();
		return new HelpTopic(topicId, firstLine[2..].Trim(), markdown);
	}
}
