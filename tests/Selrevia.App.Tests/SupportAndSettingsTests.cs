/*
 * Checks the feedback path end to end against a local support site and the settings dialog's path
 * into the saved settings. The site is started by a script found from the solution root, and its
 * KEY=VALUE output gives the website URL and the certificate location. FeedbackViewModel submits
 * through an HttpSupportClient whose handler only accepts the site's own certificate, and the
 * report the site writes to reports.jsonl is then read back and compared. The settings test drives
 * ApplicationSettingsDialogViewModel, passes its Result to MainViewModel.ApplySettings, and
 * reopens the settings file to see what was saved.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;
using Selrevia.App.Services.Support;
using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;
using Selrevia.App.ViewModels;
using Selrevia.App.ViewModels.Dialogs;
using ReactiveUI.Primitives.Signals;

namespace Selrevia.App.Tests;

public sealed class SupportAndSettingsTests : IDisposable
{
	private readonly string _directory = Directory.CreateTempSubdirectory("selrevia-tests-").FullName;

	public void Dispose() => Directory.Delete(_directory, recursive: true);

	[Fact]
	public async Task FeedbackIsStoredByTheSupportSiteAndARefusedReportThrows()
	{
		// Walks up from the test binary folder one directory at a time until the folder holding
		// Selrevia.sln is reached.
		string root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "Selrevia.sln")))
		{
			root = Path.GetDirectoryName(root)!;
		}

		// Each output line is split at its first '=' only, so values may contain '=' themselves.
		Dictionary<string, string> site = LocalSshServer.Run("bash", Path.Combine(root, "stubs", "support-site", "start.sh"))
			.Split('\n', StringSplitOptions.RemoveEmptyEntries)
			.Select(line => line.Split('=', 2))
			.ToDictionary(pair => pair[0], pair => pair[1]);
		string folder = Path.GetDirectoryName(site["SSL_CERT_FILE"])!;
		X509Certificate2 certificate = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(folder, "cert.pem"));
		// The callback accepts the connection only when the presented certificate's raw bytes
		// equal cert.pem's; a null certificate compares as not true and is refused.
		HttpClientHandler handler = new()
		{
			ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented?.RawData.AsSpan().SequenceEqual(certificate.RawData) == true,
		};
		Uri website = new(site["SELREVIA_WEBSITE_URL"]);
		using HttpSupportClient client = new(
			new SupportEndpointOptions(website, SupportEndpointOptions.CreateWebsiteFeedbackUrl(website), null), new HttpClient(handler));
		// Version 1.2.3 is the value the stored report's context must carry.
		FeedbackViewModel feedback = new(new LocalizationService(), client, new SafeClientContextProvider(), InMemorySupportClientIdentity.Create(), "1.2.3");
		feedback.SelectedErrorArea = feedback.ErrorAreas[0];
		feedback.Description = "The backup stops at half way.";

		await feedback.SubmitCommand.Execute();
		// The view's area list writes back the cleared selection.
		feedback.SelectedErrorArea = null;

		// Each line of reports.jsonl is one JSON report, and the last line is the one just
		// submitted.
		JsonElement stored = File.ReadLines(Path.Combine(folder, "data", "reports.jsonl"))
			.Select(line => JsonDocument.Parse(line).RootElement)
			.Last();
		// The status shown to the user must carry the reference the site stored.
		Assert.Contains($"(reference {stored.GetProperty("reference").GetString()})", feedback.Status);
		Assert.Equal("error", stored.GetProperty("report").GetProperty("kind").GetString());
		Assert.Equal("1.2.3", stored.GetProperty("report").GetProperty("context").GetProperty("applicationVersion").GetString());
		FeedbackSubmission report = new(
			Guid.NewGuid(), "client-1", FeedbackKind.Error, "backup", "The backup stops at half way.", null, new SafeClientContextProvider().Get("1.2.3"));
		// A report that differs only in its too-short description must be refused by the site with
		// SupportServiceException.
		await Assert.ThrowsAsync<SupportServiceException>(() => client.SubmitAsync(report with { Description = "short" }));
	}

	[Fact]
	public void SettingsChosenInTheDialogAreAppliedAndSaved()
	{
		string path = Path.Combine(_directory, "settings.json");
		JsonAppSettingsStore store = new(path);
		LocalizationService localization = new();
		// The dialog starts from System theme and an empty culture; the test then changes the
		// theme, culture, notification mode and exit confirmation.
		ApplicationSettingsDialogViewModel dialog = new(new ApplicationSettingsPrompt(AppTheme.System, string.Empty, true, true), localization);
		dialog.SelectedTheme = dialog.Themes.Single(option => option.Value == AppTheme.Dark);
		dialog.SelectedCulture = dialog.Cultures.Single(option => option.Value == "en");
		dialog.SelectedNotificationMode = dialog.NotificationModes.Single(option => option.Value == ApplicationUpdateNotificationMode.StatusBarIcon);
		dialog.ConfirmApplicationExit = false;

		// ApplySettings returns true once it has applied and saved the dialog's result.
		Assert.True(MainViewModel.ApplySettings(dialog.Result, new ThemeService(store), localization, store));

		AppSettings saved = new JsonAppSettingsStore(path).Current;
		// CheckForUpdatesOnStartup is not changed in the dialog, so its saved true comes through
		// from the prompt.
		Assert.Equal(
			(AppTheme.Dark, "en", true, false, ApplicationUpdateNotificationMode.StatusBarIcon),
			(saved.Theme, saved.Culture, saved.CheckForUpdatesOnStartup, saved.ConfirmApplicationExit, saved.UpdateNotificationMode));
	}
}
