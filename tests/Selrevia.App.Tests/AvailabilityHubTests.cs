/*
 * Tests the availability hub view model against hand-written fakes. CreateViewModel stores a hub,
 * with one target per given status, in the settings fake before it builds the view model. The
 * dialog fake records error texts, and the operation fake records the last request and echoes
 * every target back. Because the localization fake returns each key unchanged, assertions compare
 * against resource keys. Services a test must not reach throw NotSupportedException, so an
 * unexpected call fails the test.
 */
using System.Globalization;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels;
using Selrevia.Core.Availability;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

public sealed class AvailabilityHubTests
{
    /// <summary>
    /// These fakes are shared between CreateViewModel and the assertions; xUnit creates a new class
    /// instance per test, so no state carries over between tests.
    /// </summary>
    private readonly SettingsStore _settings = new();
    private readonly Dialogs _dialogs = new();
    private readonly Operations _operations = new();

    [Fact]
    public void SummaryCountsTheStoredTargetStates()
    {
        var viewModel = CreateViewModel(
            AvailabilityTargetStatus.Up,
            AvailabilityTargetStatus.Up,
            AvailabilityTargetStatus.Down,
            AvailabilityTargetStatus.Paused,
            AvailabilityTargetStatus.Maintenance,
            AvailabilityTargetStatus.Pending,
            AvailabilityTargetStatus.Unknown);

        // The expected counts group Maintenance with Paused and Unknown with Pending: 7 targets
        // give 2 up, 1 down, 2 paused and 2 pending.
        Assert.Equal(
            ["7", "2", "1", "2", "2"],
            [viewModel.TotalValue, viewModel.UpValue, viewModel.DownValue, viewModel.PausedValue, viewModel.PendingValue]);
    }

    [Fact]
    public async Task AddingAnEmptyAddressIsRefusedWithAMessage()
    {
        var viewModel = CreateViewModel();
        // Whitespace-only input must be refused the same way as an empty address.
        viewModel.NewTargetAddress = "   ";

        await viewModel.AddTargetAsync();

        // The error text is the resource key itself, because the localization fake returns keys
        // unchanged.
        Assert.Equal("AvailabilityHubAddressRequired", Assert.Single(_dialogs.Errors));
        Assert.Empty(_settings.Current.AvailabilityHub!.Targets);
        // A null LastRequest proves the refusal happened before any hub operation was sent.
        Assert.Null(_operations.LastRequest);
    }

    [Fact]
    public async Task PauseAllSendsEveryTargetAsPausedAndStoresTheReturnedStates()
    {
        var viewModel = CreateViewModel(AvailabilityTargetStatus.Up, AvailabilityTargetStatus.Down);

        await viewModel.PauseAllAsync();

        AvailabilityHubOperationRequest request = _operations.LastRequest!;
        Assert.Equal(AvailabilityHubAction.Install, request.Configuration.Action);
        // Every target's id must be named paused, in the same order as the configuration lists the
        // targets.
        Assert.Equal(request.Configuration.Targets.Select(target => target.InstallationId), request.PausedTargetIds);
        // The value is "2" only if the view model stores the states the fake returned, since the
        // fake marks both named targets Paused.
        Assert.Equal("2", viewModel.PausedValue);
        // The synchronization time must come from the operation result's ObservedAt, not from the
        // local clock.
        Assert.Equal(_operations.ObservedAt, _settings.Current.AvailabilityHub!.LastSynchronizedAt);
    }

    /// <summary>
    /// Targets are named target-0, target-1 and so on, each with the status at its position. The
    /// hub's profile id, profile-1, matches the only profile the Profiles fake returns.
    /// </summary>
    private AvailabilityHubViewModel CreateViewModel(params AvailabilityTargetStatus[] statuses)
    {
        var hub = new AvailabilityHub(
            "hub-1", "profile-1", "127.0.0.1", 2222, "controller-1", 1, "2.3.2",
            DateTimeOffset.Now, null, AvailabilityHubStatus.Operational,
            [.. statuses.Select((status, index) => new AvailabilityTargetState($"target-{index}", $"t{index}", $"https://t{index}.test", status))]);
        _settings.Update(settings => settings with { AvailabilityHub = hub });
        return new AvailabilityHubViewModel(
            new Localization(),
            _dialogs,
            new ConnectionCheck(),
            new Profiles(),
            new Installations(),
            new AvailabilityHubStore(_settings),
            new Secrets(),
            _operations,
            _settings,
            new Help());
    }

    /// <summary>
    /// Update always applies the change and reports success, so save failures are never exercised.
    /// </summary>
    private sealed class SettingsStore : IAppSettingsStore
    {
        public AppSettings Current { get; private set; } = new();

        public bool Update(Func<AppSettings, AppSettings> update)
        {
            Current = update(Current);
            return true;
        }
    }

    /// <summary>
    /// Confirmations always return true, so actions gated by a confirmation go ahead.
    /// </summary>
    private sealed class Dialogs : IUserDialogService
    {
        public List<string> Errors { get; } = [];

        public Task ShowInformationAsync(string title, string message) => Task.CompletedTask;

        public Task ShowErrorAsync(string title, string message)
        {
            Errors.Add(message);
            return Task.CompletedTask;
        }

        public Task<bool> ShowConfirmationAsync(string title, string message) => Task.FromResult(true);
    }

    /// <summary>Answers like the hub: every sent target comes back, paused when it was named paused.</summary>
    private sealed class Operations : IAvailabilityHubOperationService
    {
        public DateTimeOffset ObservedAt { get; } = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

        public AvailabilityHubOperationRequest? LastRequest { get; private set; }

        public Task<AvailabilityHubPreflightResult> PreflightAsync(AvailabilityHubPreflightRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        /// <summary>
        /// A null PausedTargetIds counts as none paused; each sent target comes back Paused when
        /// named and Up otherwise, stamped with ObservedAt.
        /// </summary>
        public Task<AvailabilityHubOperationResult> ExecuteAsync(AvailabilityHubOperationRequest request, CancellationToken cancellationToken = default)
        {
            LastRequest = request;
            var paused = request.PausedTargetIds ?? [];
            return Task.FromResult(new AvailabilityHubOperationResult(
                request.Configuration.HubId, request.Configuration.ControllerGeneration, "2.3.2",
                AvailabilityHubStatus.Operational, AvailabilityAccessProtectionStatus.Healthy,
                [.. request.Configuration.Targets.Select(target => new AvailabilityTargetState(
                    target.InstallationId, target.Name, target.Url,
                    paused.Contains(target.InstallationId) ? AvailabilityTargetStatus.Paused : AvailabilityTargetStatus.Up))],
                ObservedAt));
        }
    }

    private sealed class Profiles : IServerProfileService
    {
        public event EventHandler? ProfilesChanged { add { } remove { } }

        public IReadOnlyList<ServerProfileInfo> GetAll() =>
            [new("profile-1", "Hub server", "127.0.0.1", 2222, "root", "ssh-ed25519", "SHA256:abc", true)];

        /// <summary>
        /// The secret lookup always succeeds, so the view model never has to ask for a password.
        /// </summary>
        public bool TryGetSecret(string profileId, out string secret)
        {
            secret = "password";
            return true;
        }

        public void Save(VerifiedServerProfile profile, string secret, bool rememberSecret) => throw new NotSupportedException();

        public void MarkVerified(string profileId) => throw new NotSupportedException();

        public void EnsureCanDelete(string profileId) => throw new NotSupportedException();

        public void Delete(string profileId) => throw new NotSupportedException();
    }

    private sealed class Secrets : IAvailabilityHubSecretService
    {
        /// <summary>
        /// Only GetOrCreate returns values; every other secret operation throws, so a test fails if
        /// the view model rotates or removes secrets.
        /// </summary>
        public AvailabilityHubSecrets GetOrCreate(string hubId) => new("controller-secret", "kuma", "kuma-password");

        public AvailabilityHubSecrets Rotate(string hubId) => throw new NotSupportedException();

        public bool TryGet(string hubId, out AvailabilityHubSecrets secrets) => throw new NotSupportedException();

        public void SaveNotificationSecret(string hubId, AvailabilityNotificationSecret secret) => throw new NotSupportedException();

        public void RemoveNotificationSecret(string hubId, string channelId) => throw new NotSupportedException();

        public void Remove(string hubId) => throw new NotSupportedException();
    }

    private sealed class Localization : ILocalizationService
    {
        public CultureInfo CurrentCulture => CultureInfo.InvariantCulture;

        public IReadOnlyList<CultureInfo> SupportedCultures => [CultureInfo.InvariantCulture];

        public event EventHandler? CultureChanged { add { } remove { } }

        /// <summary>
        /// Returning the key keeps assertions independent of any translated text.
        /// </summary>
        public string this[string key] => key;

        public void SetCulture(CultureInfo culture) => throw new NotSupportedException();
    }

    private sealed class ConnectionCheck : ISshConnectionCheckService
    {
        public Task<SshHostKey> GetHostKeyAsync(SshConnectionRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task VerifyAsync(SshConnectionRequest request, SshHostKey acceptedHostKey, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    private sealed class Installations : IManagedInstallationService
    {
        public event EventHandler? InstallationsChanged { add { } remove { } }

        /// <summary>
        /// An empty installation list means the hub's targets come only from the stored hub state.
        /// </summary>
        public IReadOnlyList<ManagedInstallation> GetAll() => [];

        public bool SaveSuccessfulInstallation(InstallationConfiguration configuration, string backupProfileId, DateTimeOffset completedAt) =>
            throw new NotSupportedException();

        public bool SetStatus(string installationId, ManagedInstallationStatus status) => throw new NotSupportedException();

        public bool Remove(string installationId) => throw new NotSupportedException();
    }

    private sealed class Help : IContextHelpService
    {
        public Task ShowAsync(string topicId) => throw new NotSupportedException();
    }
}
