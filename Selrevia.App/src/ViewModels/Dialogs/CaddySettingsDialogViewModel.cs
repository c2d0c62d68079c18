using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ReactiveUI;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Edits Caddy's inter-server communication: an own webhook domain that only clients with a certificate from a
/// trusted authority may call. The checks follow the Core rules for Caddy settings, so an applied result is one the
/// installation accepts.
/// </summary>
public sealed class CaddySettingsDialogViewModel : ReactiveObject
{
	private const string ActiveState = "active";
	private const string TransitionState = "transition";
	private const string WebhookPathPrefix = "/webhook/";
	private const int MaximumCertificatePemLength = 16384;

	private readonly ILocalizationService _localization;
	private readonly IReadOnlyList<CaddyTrustedClientCertificateAuthority> _existingAuthorities;
	private bool _isInterServerEnabled;
	private string _domain;
	private string _webhookPath;
	private string _activeCertificatePem;
	private string _transitionCertificatePem;
	private CaddySettingsResult? _result;
	private string? _validationMessage;

	/// <summary>
	/// Initializes a new instance of the <see cref="CaddySettingsDialogViewModel"/> class.
	/// </summary>
	/// <param name="prompt">The current settings and the installation's domain.</param>
	/// <param name="localization">The application localization service.</param>
	public CaddySettingsDialogViewModel(CaddySettingsPrompt prompt, ILocalizationService localization)
	{
		ArgumentNullException.ThrowIfNull(prompt);
		_localization = localization;
		CaddyInterServerCommunication current = prompt.Caddy.InterServerCommunication;
		_existingAuthorities = current.TrustedClientCertificateAuthorities;
		_isInterServerEnabled = current.Enabled;
		_domain = current.Domain ?? string.Empty;
		_webhookPath = current.WebhookPath ?? string.Empty;
		_activeCertificatePem = FindPem(ActiveState);
		_transitionCertificatePem = FindPem(TransitionState);
		DomainPlaceholder = string.Format(CultureInfo.CurrentCulture, localization["CaddySettingsDomainPlaceholder"], prompt.PrimaryDomain);
		Validate();
	}

	/// <summary>Gets the dialog title.</summary>
	public string Title => _localization["CaddySettingsTitle"];

	/// <summary>Gets the explanation of inter-server communication.</summary>
	public string Description => _localization["CaddySettingsDescription"];

	/// <summary>Gets the switch label.</summary>
	public string EnabledLabel => _localization["CaddySettingsEnabledLabel"];

	/// <summary>Gets the domain label.</summary>
	public string DomainLabel => _localization["CaddySettingsDomainLabel"];

	/// <summary>Gets the domain placeholder, built from the installation's domain.</summary>
	public string DomainPlaceholder { get; }

	/// <summary>Gets the webhook path label.</summary>
	public string WebhookPathLabel => _localization["CaddySettingsWebhookPathLabel"];

	/// <summary>Gets the webhook path placeholder.</summary>
	public string WebhookPathPlaceholder => WebhookPathPrefix;

	/// <summary>Gets the label of the active authority's certificate.</summary>
	public string ActiveCertificateLabel => _localization["CaddySettingsActiveCertificateLabel"];

	/// <summary>Gets the label of the optional certificate kept while clients change over.</summary>
	public string TransitionCertificateLabel => _localization["CaddySettingsTransitionCertificateLabel"];

	/// <summary>Gets the apply button text.</summary>
	public string ApplyButtonText => _localization["CommonApply"];

	/// <summary>Gets the cancel button text.</summary>
	public string CancelButtonText => _localization["CommonCancel"];

	/// <summary>Gets or sets whether inter-server communication is on.</summary>
	public bool IsInterServerEnabled
	{
		get => _isInterServerEnabled;
		set
		{
			this.RaiseAndSetIfChanged(ref _isInterServerEnabled, value);
			Validate();
		}
	}

	/// <summary>Gets or sets the webhook domain.</summary>
	public string Domain
	{
		get => _domain;
		set
		{
			this.RaiseAndSetIfChanged(ref _domain, value);
			Validate();
		}
	}

	/// <summary>Gets or sets the exact n8n webhook path the domain exposes.</summary>
	public string WebhookPath
	{
		get => _webhookPath;
		set
		{
			this.RaiseAndSetIfChanged(ref _webhookPath, value);
			Validate();
		}
	}

	/// <summary>Gets or sets the PEM certificate of the trusted client authority.</summary>
	public string ActiveCertificatePem
	{
		get => _activeCertificatePem;
		set
		{
			this.RaiseAndSetIfChanged(ref _activeCertificatePem, value);
			Validate();
		}
	}

	/// <summary>Gets or sets the optional PEM certificate of the authority being replaced.</summary>
	public string TransitionCertificatePem
	{
		get => _transitionCertificatePem;
		set
		{
			this.RaiseAndSetIfChanged(ref _transitionCertificatePem, value);
			Validate();
		}
	}

	/// <summary>Gets the result to apply; null while the inputs are invalid.</summary>
	public CaddySettingsResult? Result
	{
		get => _result;
		private set => this.RaiseAndSetIfChanged(ref _result, value);
	}

	/// <summary>Gets whether the inputs can be applied.</summary>
	public bool CanApply => Result is not null;

	/// <summary>Gets the message that explains why the inputs cannot be applied.</summary>
	public string? ValidationMessage
	{
		get => _validationMessage;
		private set => this.RaiseAndSetIfChanged(ref _validationMessage, value);
	}

	/// <summary>Gets whether a validation message is shown.</summary>
	public bool HasValidationMessage => ValidationMessage is not null;

	private string FindPem(string state) =>
		_existingAuthorities.FirstOrDefault(authority => authority.State == state)?.CertificatePem ?? string.Empty;

	/// <summary>
	/// Recomputes Result and ValidationMessage. A disabled section carries no endpoint and no authorities, as Core
	/// requires.
	/// </summary>
	private void Validate()
	{
		(CaddySettingsResult? result, string? messageKey) = Build();
		Result = result;
		ValidationMessage = messageKey is null ? null : _localization[messageKey];
		this.RaisePropertyChanged(nameof(CanApply));
		this.RaisePropertyChanged(nameof(HasValidationMessage));
	}

	private (CaddySettingsResult? Result, string? MessageKey) Build()
	{
		if (!IsInterServerEnabled)
		{
			return (new CaddySettingsResult(new CaddyConfiguration(
				new CaddyInterServerCommunication(false, null, null, []))), null);
		}

		string domain = Domain.Trim();
		string webhookPath = WebhookPath.Trim();
		if (!IsValidDomain(domain))
		{
			return (null, "CaddySettingsDomainInvalid");
		}

		if (!IsValidWebhookPath(webhookPath))
		{
			return (null, "CaddySettingsWebhookPathInvalid");
		}

		CaddyTrustedClientCertificateAuthority? active = CreateAuthority(ActiveCertificatePem, ActiveState);
		if (active is null)
		{
			return (null, "CaddySettingsCertificateInvalid");
		}

		List<CaddyTrustedClientCertificateAuthority> authorities = [active];
		if (!string.IsNullOrWhiteSpace(TransitionCertificatePem))
		{
			CaddyTrustedClientCertificateAuthority? transition = CreateAuthority(TransitionCertificatePem, TransitionState);
			if (transition is null)
			{
				return (null, "CaddySettingsCertificateInvalid");
			}

			if (string.Equals(transition.Sha256Fingerprint, active.Sha256Fingerprint, StringComparison.OrdinalIgnoreCase))
			{
				return (null, "CaddySettingsCertificateDuplicate");
			}

			authorities.Add(transition);
		}

		return (new CaddySettingsResult(new CaddyConfiguration(
			new CaddyInterServerCommunication(true, domain, webhookPath, authorities))), null);
	}

	/// <summary>
	/// Parses one PEM certificate. An authority that is already saved with the same certificate keeps its id, and a
	/// transition authority also keeps its retire time; a new one gets an id made from its fingerprint.
	/// </summary>
	private CaddyTrustedClientCertificateAuthority? CreateAuthority(string pem, string state)
	{
		string trimmed = pem.Trim();
		if (trimmed.Length > MaximumCertificatePemLength
			|| !trimmed.StartsWith("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)
			|| !trimmed.EndsWith("-----END CERTIFICATE-----", StringComparison.Ordinal))
		{
			return null;
		}

		string fingerprint;
		try
		{
			using X509Certificate2 certificate = X509Certificate2.CreateFromPem(trimmed);
			fingerprint = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
		}
		catch (CryptographicException)
		{
			return null;
		}

		CaddyTrustedClientCertificateAuthority? existing = _existingAuthorities.FirstOrDefault(authority =>
			string.Equals(authority.Sha256Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase));
		return new CaddyTrustedClientCertificateAuthority(
			existing?.Id ?? "ca-" + fingerprint[..16],
			trimmed,
			fingerprint,
			state,
			state == TransitionState && existing?.State == TransitionState ? existing.RetireAfterUtc : null);
	}

	/// <summary>At least two dot-separated labels of 1 to 63 ASCII letters, digits or inner hyphens.</summary>
	private static bool IsValidDomain(string value)
	{
		if (value.Length is 0 or > 253 || value.EndsWith('.'))
		{
			return false;
		}

		string[] labels = value.Split('.');
		return labels.Length >= 2
			&& labels.All(static label =>
				label.Length is >= 1 and <= 63
				&& char.IsAsciiLetterOrDigit(label[0])
				&& char.IsAsciiLetterOrDigit(label[^1])
				&& label.All(static character => char.IsAsciiLetterOrDigit(character) || character == '-'));
	}

	/// <summary>"/webhook/" and at least one more character, without "..", '?', '#', '*' or whitespace.</summary>
	private static bool IsValidWebhookPath(string value) =>
		value.Length > WebhookPathPrefix.Length && value.Length <= 200
		&& value.StartsWith(WebhookPathPrefix, StringComparison.Ordinal)
		&& !value.Contains("..", StringComparison.Ordinal)
		&& value.IndexOfAny(['?', '#', '*']) < 0
		&& !value.Any(char.IsWhiteSpace);
}
