/*
 * Manages the hub's notification channels: the list of stored channels, and one editor that both
 * creates and changes them. OpenEditor fills the editor fields from a channel, or from defaults
 * for a new one. SaveChannelAsync checks those fields, stores any entered secret, stores the
 * updated channel list with the hub and then calls the synchronize delegate. Delete and test
 * follow the same path through the delegates. IsBusy blocks these operations from overlapping.
 * Refresh rebuilds the list from the stored hub only when the stored channels differ from the ones
 * shown.
 */
namespace Selrevia.App.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;

using Material.Icons;

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Availability;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// The notification channels of the availability hub (Telegram, SMTP): list, add, edit, delete
/// and send a test. A channel is stored with the hub and its bot token or SMTP password in the
/// hub's secrets; the hub screen then sends the channels to the hub.
/// </summary>
public sealed partial class AvailabilityNotificationManagerViewModel : ViewModelBase
{
	/// <summary>
	/// Port used for a new channel, and for an edited channel that has no SMTP settings.
	/// </summary>
	private const int DefaultSmtpPort = 587;
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly IContextHelpService _contextHelpService;
	private readonly IAvailabilityHubStore _hubStore;
	private readonly IAvailabilityHubSecretService _hubSecrets;
	/// <summary>
	/// These three delegates are supplied by the hub screen, which owns the connection to the
	/// server and its error dialogs.
	/// </summary>
	private readonly Func<Task<bool>> _synchronize;
	private readonly Func<string, Task<bool>> _sendTest;
	private readonly Action _close;
	/// <summary>
	/// Null while a new channel is being created. Otherwise it holds the channel being edited, and
	/// save reuses its id so the stored entry and its secret are replaced.
	/// </summary>
	private AvailabilityNotificationChannel? _editingChannel;
	private bool _isEditing;
	private bool _isBusy;
	private string _channelName = string.Empty;
	private int _selectedProviderIndex;
	private bool _channelEnabled = true;
	private string _telegramChatId = string.Empty;
	private string _telegramThreadId = string.Empty;
	private string _telegramBotToken = string.Empty;
	private string _smtpHost = string.Empty;
	private decimal? _smtpPort = DefaultSmtpPort;
	/// <summary>
	/// The editor holds the security as a combo index equal to the enum value. This works only
	/// because CreateOptions lists the options in enum order.
	/// </summary>
	private int _selectedSmtpSecurityIndex = (int)AvailabilitySmtpSecurity.StartTls;
	private string _smtpUsername = string.Empty;
	private string _smtpPassword = string.Empty;
	private string _smtpFrom = string.Empty;
	private string _smtpTo = string.Empty;
	/// <summary>
	/// Both lists stay empty until the constructor calls CreateOptions.
	/// </summary>
	private IReadOnlyList<AvailabilityNotificationProviderOption> _providerOptions = [];
	private IReadOnlyList<AvailabilitySmtpSecurityOption> _smtpSecurityOptions = [];

	/// <param name="synchronize">Sends the stored hub to the server; false when that failed.</param>
	/// <param name="sendTest">Sends a test message through the channel with the given id.</param>
	/// <param name="close">Returns to the hub's targets.</param>
	internal AvailabilityNotificationManagerViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		IContextHelpService contextHelpService,
		IAvailabilityHubStore hubStore,
		IAvailabilityHubSecretService hubSecrets,
		Func<Task<bool>> synchronize,
		Func<string, Task<bool>> sendTest,
		Action close)
	{
		_localization = localization;
		_dialogService = dialogService;
		_contextHelpService = contextHelpService;
		_hubStore = hubStore;
		_hubSecrets = hubSecrets;
		_synchronize = synchronize;
		_sendTest = sendTest;
		_close = close;
		CreateOptions();
		_localization.CultureChanged += (_, _) =>
		{
			CreateOptions();
			// Clearing the items first makes Refresh see a difference and rebuild them, so the
			// provider names, summaries and states come out in the new language. Without it,
			// Refresh would return early on unchanged channels.
			Channels.Clear();
			Refresh();
			this.RaisePropertyChanged(string.Empty);
		};
	}

	/// <summary>Gets the stored channels.</summary>
	public ObservableCollection<AvailabilityNotificationChannelItem> Channels { get; } = [];

	public bool HasChannels => Channels.Count > 0;

	public bool HasNoChannels => Channels.Count == 0;

	/// <summary>Gets whether the channel editor shows in place of the list.</summary>
	public bool IsEditing
	{
		get => _isEditing;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isEditing, value);
			this.RaisePropertyChanged(nameof(IsListVisible));
			this.RaisePropertyChanged(nameof(EditorTitle));
			// OpenEditor changes _editingChannel and then sets IsEditing, so the hint and the
			// title are raised again here.
			this.RaisePropertyChanged(nameof(SecretHint));
			this.RaisePropertyChanged(nameof(HasSecretHint));
		}
	}

	public bool IsListVisible => !IsEditing;

	/// <summary>Gets whether a save, delete or test is running.</summary>
	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isBusy, value);
			this.RaisePropertyChanged(nameof(IsIdle));
		}
	}

	public bool IsIdle => !IsBusy;

	/// <summary>Gets the provider names in the order of AvailabilityNotificationProvider.</summary>
	public IReadOnlyList<AvailabilityNotificationProviderOption> ProviderOptions => _providerOptions;

	/// <summary>Gets the transport security names in the order of AvailabilitySmtpSecurity.</summary>
	public IReadOnlyList<AvailabilitySmtpSecurityOption> SmtpSecurityOptions => _smtpSecurityOptions;

	public string ChannelName
	{
		get => _channelName;
		set => this.RaiseAndSetIfChanged(ref _channelName, value);
	}

	public int SelectedProviderIndex
	{
		get => _selectedProviderIndex;
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedProviderIndex, value);
			this.RaisePropertyChanged(nameof(IsTelegram));
			this.RaisePropertyChanged(nameof(IsSmtp));
			// The hint depends on the provider. Switching an edited Telegram channel to SMTP hides
			// the hint, because no SMTP password is stored for it yet.
			this.RaisePropertyChanged(nameof(SecretHint));
			this.RaisePropertyChanged(nameof(HasSecretHint));
		}
	}

	public bool IsTelegram => SelectedProvider == AvailabilityNotificationProvider.Telegram;

	public bool IsSmtp => SelectedProvider == AvailabilityNotificationProvider.Smtp;

	public bool ChannelEnabled
	{
		get => _channelEnabled;
		set => this.RaiseAndSetIfChanged(ref _channelEnabled, value);
	}

	public string TelegramChatId
	{
		get => _telegramChatId;
		set => this.RaiseAndSetIfChanged(ref _telegramChatId, value);
	}

	public string TelegramThreadId
	{
		get => _telegramThreadId;
		set => this.RaiseAndSetIfChanged(ref _telegramThreadId, value);
	}

	/// <summary>Gets or sets the bot token; empty while editing keeps the stored one.</summary>
	public string TelegramBotToken
	{
		get => _telegramBotToken;
		set => this.RaiseAndSetIfChanged(ref _telegramBotToken, value);
	}

	public string SmtpHost
	{
		get => _smtpHost;
		set => this.RaiseAndSetIfChanged(ref _smtpHost, value);
	}

	public decimal? SmtpPort
	{
		get => _smtpPort;
		set => this.RaiseAndSetIfChanged(ref _smtpPort, value);
	}

	public int SelectedSmtpSecurityIndex
	{
		get => _selectedSmtpSecurityIndex;
		set => this.RaiseAndSetIfChanged(ref _selectedSmtpSecurityIndex, value);
	}

	public string SmtpUsername
	{
		get => _smtpUsername;
		set => this.RaiseAndSetIfChanged(ref _smtpUsername, value);
	}

	/// <summary>Gets or sets the SMTP password; empty while editing keeps the stored one.</summary>
	public string SmtpPassword
	{
		get => _smtpPassword;
		set => this.RaiseAndSetIfChanged(ref _smtpPassword, value);
	}

	public string SmtpFrom
	{
		get => _smtpFrom;
		set => this.RaiseAndSetIfChanged(ref _smtpFrom, value);
	}

	public string SmtpTo
	{
		get => _smtpTo;
		set => this.RaiseAndSetIfChanged(ref _smtpTo, value);
	}

	public string Title => _localization["AvailabilityNotificationsTitle"];

	public string Description => _localization["AvailabilityNotificationsDescription"];

	public string EmptyText => _localization["AvailabilityNotificationsEmpty"];

	public string AddChannelText => _localization["AvailabilityChannelAdd"];

	public string EditText => _localization["AvailabilityChannelEdit"];

	public string DeleteText => _localization["AvailabilityChannelDelete"];

	public string TestText => _localization["AvailabilityChannelTest"];

	public string BackText => _localization["AvailabilityNotificationsBack"];

	public string EditorTitle => _localization[_editingChannel is null ? "AvailabilityChannelNewTitle" : "AvailabilityChannelEditTitle"];

	public string ChannelNameLabel => _localization["AvailabilityChannelName"];

	public string ProviderLabel => _localization["AvailabilityChannelProvider"];

	public string EnabledLabel => _localization["AvailabilityChannelEnabled"];

	public string HelpText => _localization["AvailabilityChannelHelp"];

	public string TelegramChatIdLabel => _localization["AvailabilityTelegramChatId"];

	public string TelegramThreadIdLabel => _localization["AvailabilityTelegramThreadId"];

	public string TelegramBotTokenLabel => _localization["AvailabilityTelegramBotToken"];

	public string SmtpHostLabel => _localization["AvailabilitySmtpHost"];

	public string SmtpPortLabel => _localization["AvailabilitySmtpPort"];

	public string SmtpSecurityLabel => _localization["AvailabilitySmtpSecurity"];

	public string SmtpUsernameLabel => _localization["AvailabilitySmtpUsername"];

	public string SmtpPasswordLabel => _localization["AvailabilitySmtpPassword"];

	public string SmtpFromLabel => _localization["AvailabilitySmtpFrom"];

	public string SmtpToLabel => _localization["AvailabilitySmtpTo"];

	/// <summary>Gets the note that an empty token or password keeps the stored one (editing only).</summary>
	public string SecretHint => HasSecretHint ? _localization["AvailabilityChannelSecretKept"] : string.Empty;

	public bool HasSecretHint => _editingChannel is not null && _editingChannel.Provider == SelectedProvider;

	public string SaveText => _localization["AvailabilityChannelSave"];

	public string CancelText => _localization["CommonCancel"];

	/// <summary>
	/// Any index other than the Smtp value means Telegram, including -1 when the combo box has no
	/// selection.
	/// </summary>
	private AvailabilityNotificationProvider SelectedProvider =>
		SelectedProviderIndex == (int)AvailabilityNotificationProvider.Smtp
			? AvailabilityNotificationProvider.Smtp
			: AvailabilityNotificationProvider.Telegram;

	/// <summary>Reloads the channels from the stored hub.</summary>
	public void Refresh()
	{
		// The stored channels are compared in order with the channels behind the current items. An
		// unchanged list returns early and keeps the items as they are.
		IReadOnlyList<AvailabilityNotificationChannel> channels = _hubStore.Current?.Notifications ?? [];
		// A hub change that leaves the channels as they are keeps their items: a test that saves
		// the hub while it runs would otherwise leave the new items' Send test buttons disabled.
		if (channels.SequenceEqual(Channels.Select(item => item.Channel)))
		{
			return;
		}

		Channels.Clear();
		foreach (AvailabilityNotificationChannel channel in channels)
		{
			Channels.Add(CreateItem(channel));
		}

		this.RaisePropertyChanged(nameof(HasChannels));
		this.RaisePropertyChanged(nameof(HasNoChannels));
	}

	[ReactiveCommand]
	private void AddChannel() => OpenEditor(null);

	[ReactiveCommand]
	private void EditChannel(AvailabilityNotificationChannelItem item) => OpenEditor(item.Channel);

	[ReactiveCommand]
	private void CancelEdit() => IsEditing = false;

	[ReactiveCommand]
	private Task ShowHelp() =>
		_contextHelpService.ShowAsync(IsSmtp ? HelpTopicIds.AvailabilitySmtp : HelpTopicIds.AvailabilityTelegram);

	[ReactiveCommand]
	private void Close()
	{
		IsEditing = false;
		_close();
	}

	/// <summary>
	/// Checks the entries, stores the bot token or SMTP password, stores the channel with the hub
	/// and sends the hub to the server.
	/// </summary>
	[ReactiveCommand]
	internal async Task SaveChannelAsync()
	{
		if (_hubStore.Current is not { } hub || IsBusy)
		{
			return;
		}

		string title = EditorTitle;
		string name = ChannelName.Trim();
		AvailabilityNotificationProvider provider = SelectedProvider;
		// A new channel gets a fresh id. An edited channel keeps its own id, so save replaces its
		// entry and secret instead of adding a second one.
		string id = _editingChannel?.Id ?? $"channel-{Guid.NewGuid():N}";
		// A new channel, or one whose provider changed, has no stored secret of its kind yet.
		bool hasStoredSecret = _editingChannel is not null && _editingChannel.Provider == provider;
		AvailabilityNotificationChannel channel;
		AvailabilityNotificationSecret? secret = null;
		string? error = null;
		// Because of ??=, only the first error is shown. An empty name is reported before any
		// provider field, and a missing chat id before a missing token.
		if (name.Length == 0)
		{
			error = "AvailabilityChannelNameRequired";
		}

		if (provider == AvailabilityNotificationProvider.Telegram)
		{
			string chatId = TelegramChatId.Trim();
			string threadId = TelegramThreadId.Trim();
			string token = TelegramBotToken.Trim();
			error ??= chatId.Length == 0 ? "AvailabilityTelegramChatIdRequired"
				: token.Length == 0 && !hasStoredSecret ? "AvailabilityTelegramBotTokenRequired"
				: null;
			channel = new AvailabilityNotificationChannel(
				id,
				name,
				provider,
				ChannelEnabled,
				Telegram: new AvailabilityTelegramNotificationSettings(chatId, threadId.Length == 0 ? null : threadId));
			// A token is written only when one was entered. An empty token while editing the same
			// provider leaves the stored token as it is.
			if (token.Length > 0)
			{
				secret = new AvailabilityNotificationSecret(id, TelegramBotToken: token);
			}
		}
		else
		{
			string host = SmtpHost.Trim();
			string from = SmtpFrom.Trim();
			string to = SmtpTo.Trim();
			// The decimal is truncated, so 587.9 becomes 587. An empty field (null) becomes 0,
			// which is then reported as an invalid port.
			int port = SmtpPort is { } value ? (int)value : 0;
			// The checks run host first, then the range 1–65535, then both addresses.
			error ??= host.Length == 0 ? "AvailabilitySmtpHostRequired"
				: port is < 1 or > 65535 ? "AvailabilitySmtpPortInvalid"
				: from.Length == 0 || to.Length == 0 ? "AvailabilitySmtpAddressesRequired"
				: null;
			channel = new AvailabilityNotificationChannel(
				id,
				name,
				provider,
				ChannelEnabled,
				Smtp: new AvailabilitySmtpNotificationSettings(
					host,
					port,
					(AvailabilitySmtpSecurity)SelectedSmtpSecurityIndex,
					SmtpUsername.Trim(),
					from,
					to));
			// Unlike the token, the password is taken untrimmed, and as soon as any text is
			// entered.
			if (SmtpPassword.Length > 0)
			{
				secret = new AvailabilityNotificationSecret(id, SmtpPassword: SmtpPassword);
			}
			else if (!hasStoredSecret)
			{
				// An SMTP server without login needs no password; a Telegram token left from a
				// provider change is replaced by the empty secret.
				secret = new AvailabilityNotificationSecret(id);
			}
		}

		// The channel was built even when a check failed. In that case it is discarded here,
		// before anything is stored.
		if (error is not null)
		{
			await _dialogService.ShowErrorAsync(title, _localization[error]);
			return;
		}

		IsBusy = true;
		try
		{
			// The secret is stored before the hub. If the hub then fails to save, the secret is
			// already replaced while the channel list is not.
			if (secret is not null)
			{
				_hubSecrets.SaveNotificationSecret(hub.HubId, secret);
			}

			IReadOnlyList<AvailabilityNotificationChannel> channels = hub.Notifications ?? [];
			// An edited channel keeps its place in the list, and a new channel is added at the
			// end.
			AvailabilityNotificationChannel[] updated = channels.Any(item => item.Id == id)
				? [.. channels.Select(item => item.Id == id ? channel : item)]
				: [.. channels, channel];
			if (!_hubStore.Save(hub with { Notifications = updated }))
			{
				await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubSaveFailed"]);
				return;
			}

			// The editor closes before synchronizing. The result of _synchronize is not used here,
			// because a failed send is reported by the hub screen, while the channel stays stored.
			IsEditing = false;
			await _synchronize();
		}
		catch (SecretStoreException)
		{
			await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubSecretsUnavailable"]);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>Removes a channel and its secret after the user confirms, then sends the hub.</summary>
	[ReactiveCommand]
	private async Task DeleteChannel(AvailabilityNotificationChannelItem item)
	{
		if (_hubStore.Current is not { } hub || IsBusy)
		{
			return;
		}

		string title = _localization["AvailabilityChannelDeleteTitle"];
		if (!await _dialogService.ShowConfirmationAsync(
			title,
			string.Format(CultureInfo.CurrentCulture, _localization["AvailabilityChannelDeleteMessage"], item.Channel.Name)))
		{
			return;
		}

		IsBusy = true;
		try
		{
			// The channel is removed from the stored hub first. If that save fails, its secret is
			// kept.
			if (!_hubStore.Save(hub with { Notifications = [.. (hub.Notifications ?? []).Where(channel => channel.Id != item.Channel.Id)] }))
			{
				await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubSaveFailed"]);
				return;
			}

			// If removing the secret throws, the channel is already gone from the stored hub and
			// no synchronize runs.
			_hubSecrets.RemoveNotificationSecret(hub.HubId, item.Channel.Id);
			await _synchronize();
		}
		catch (SecretStoreException)
		{
			await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubSecretsUnavailable"]);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[ReactiveCommand]
	private async Task TestChannel(AvailabilityNotificationChannelItem item)
	{
		// Only the busy flag is checked here. A missing hub is handled by the delegate, which then
		// returns false.
		if (IsBusy)
		{
			return;
		}

		IsBusy = true;
		try
		{
			// The result is not used. The delegate reports success or failure in its own dialogs.
			await _sendTest(item.Channel.Id);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// The option lists are made once per culture, so a hub change does not hand the combo boxes
	/// new lists (and reset their selection) while a channel is being edited.
	/// </summary>
	private void CreateOptions()
	{
		// Both lists follow the enum order, so a combo index and an enum value cast into each
		// other directly.
		_providerOptions =
		[
			new(AvailabilityNotificationProvider.Telegram, _localization["AvailabilityProviderTelegram"]),
			new(AvailabilityNotificationProvider.Smtp, _localization["AvailabilityProviderSmtp"]),
		];
		_smtpSecurityOptions =
		[
			new(AvailabilitySmtpSecurity.None, _localization["AvailabilitySmtpSecurityNone"]),
			new(AvailabilitySmtpSecurity.StartTls, _localization["AvailabilitySmtpSecurityStartTls"]),
			new(AvailabilitySmtpSecurity.Tls, _localization["AvailabilitySmtpSecurityTls"]),
		];
	}

	private void OpenEditor(AvailabilityNotificationChannel? channel)
	{
		_editingChannel = channel;
		ChannelName = channel?.Name ?? string.Empty;
		// For an existing channel the index is its provider's enum value. For a new channel the
		// index is Telegram.
		SelectedProviderIndex = (int)(channel?.Provider ?? AvailabilityNotificationProvider.Telegram);
		ChannelEnabled = channel?.Enabled ?? true;
		TelegramChatId = channel?.Telegram?.ChatId ?? string.Empty;
		TelegramThreadId = channel?.Telegram?.MessageThreadId ?? string.Empty;
		// Stored secrets are never loaded into the editor. Both secret fields start empty, which
		// on save means keep the stored secret.
		TelegramBotToken = string.Empty;
		SmtpHost = channel?.Smtp?.Host ?? string.Empty;
		// A Telegram channel has no SMTP settings, so switching it to SMTP starts from port 587.
		SmtpPort = channel?.Smtp?.Port ?? DefaultSmtpPort;
		SelectedSmtpSecurityIndex = (int)(channel?.Smtp?.Security ?? AvailabilitySmtpSecurity.StartTls);
		SmtpUsername = channel?.Smtp?.Username ?? string.Empty;
		SmtpPassword = string.Empty;
		SmtpFrom = channel?.Smtp?.From ?? string.Empty;
		SmtpTo = channel?.Smtp?.To ?? string.Empty;
		// IsEditing is set last, so the title and hint it raises already see the new
		// _editingChannel.
		IsEditing = true;
	}

	private AvailabilityNotificationChannelItem CreateItem(AvailabilityNotificationChannel channel)
	{
		bool isSmtp = channel.Provider == AvailabilityNotificationProvider.Smtp;
		// For example, an SMTP channel reads "a@x → b@y (smtp.x:587)", while a Telegram channel
		// uses the localized summary with its chat id. A provider without its settings gets an
		// empty summary.
		string summary = isSmtp
			? channel.Smtp is { } smtp ? $"{smtp.From} → {smtp.To} ({smtp.Host}:{smtp.Port})" : string.Empty
			: channel.Telegram is { } telegram
				? string.Format(CultureInfo.CurrentCulture, _localization["AvailabilityTelegramSummary"], telegram.ChatId)
				: string.Empty;
		return new AvailabilityNotificationChannelItem(
			channel,
			_localization[isSmtp ? "AvailabilityProviderSmtp" : "AvailabilityProviderTelegram"],
			summary,
			_localization[channel.Enabled ? "AvailabilityChannelStateEnabled" : "AvailabilityChannelStateDisabled"],
			isSmtp ? MaterialIconKind.EmailOutline : MaterialIconKind.Send,
			channel.Enabled ? MaterialIconKind.BellRingOutline : MaterialIconKind.BellOffOutline);
	}
}
