using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ReactiveUI.Primitives;
using System.Threading.Tasks;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Support;
using Selrevia.App.Validation;
using ReactiveUI;
using ReactiveValidation;
using ReactiveValidation.Extensions;

namespace Selrevia.App.ViewModels;

/// <summary>Represents one selectable product area for error reports.</summary>
public sealed record FeedbackErrorAreaOption(string Id, string Label);

/// <summary>Provides an in-application feedback experience.</summary>
public sealed class FeedbackViewModel : ReactiveValidatableObject
{
	/// <summary>Initializes a new <see cref="FeedbackViewModel"/> instance.</summary>
	public FeedbackViewModel(
		ILocalizationService localization,
		IFeedbackSubmissionService submissionService,
		ISafeClientContextProvider contextProvider,
		ISupportClientIdentity clientIdentity,
		string applicationVersion)
	{
		_localization = localization;
		_submissionService = submissionService;
		_contextProvider = contextProvider;
		_clientIdentity = clientIdentity;
		_applicationVersion = applicationVersion;
		_errorAreas = CreateErrorAreas();
		Validator = CreateValidator();
		SubmitCommand = ReactiveCommand.CreateFromTask(SubmitAsync);
		// On a language change the area labels and validation messages are rebuilt in the new
		// culture, and the empty property name tells bindings to refresh every property.
		_localization.CultureChanged += (_, _) =>
		{
			RefreshErrorAreas();
			Validator = CreateValidator();
			// Raised after the validator is replaced so that bindings read the new messages and
			// CanSubmit.
			this.RaisePropertyChanged(string.Empty);
		};
	}

	private readonly ILocalizationService _localization;
	private readonly IFeedbackSubmissionService _submissionService;
	private readonly ISafeClientContextProvider _contextProvider;
	private readonly ISupportClientIdentity _clientIdentity;
	private readonly string _applicationVersion;
	private IReadOnlyList<FeedbackErrorAreaOption> _errorAreas;
	private FeedbackErrorAreaOption? _selectedErrorArea;
	private int _selectedTabIndex;
	private bool _isBusy;
	private bool _isSuccess;
	private string _errorDescription = string.Empty;
	private string _errorContact = string.Empty;
	private string _suggestionDescription = string.Empty;
	private string _status = string.Empty;
	/// <summary>
	/// The identifier stays the same across failed attempts and is renewed only after a successful
	/// submission.
	/// </summary>
	private Guid _clientReportId = Guid.NewGuid();

	/// <summary>Gets screen title text.</summary>
	public string TitleLabel => _localization["HelpFeedbackTitle"];

	/// <summary>Gets descriptive text.</summary>
	public string DescriptionLabel => _localization["HelpFeedbackDescription"];

	/// <summary>Gets availability or privacy status text.</summary>
	public string ServiceMessage => _localization[IsConfigured ? "HelpFeedbackServiceDescription" : "HelpFeedbackUnavailable"];

	/// <summary>Gets the error tab label.</summary>
	public string ErrorKindLabel => _localization["HelpFeedbackKindError"];

	/// <summary>Gets the suggestion tab label.</summary>
	public string SuggestionKindLabel => _localization["HelpFeedbackKindSuggestion"];

	/// <summary>Gets the error-area field label.</summary>
	public string ErrorAreaLabel => _localization["HelpFeedbackErrorArea"];

	/// <summary>Gets the error-area placeholder.</summary>
	public string ErrorAreaPlaceholder => _localization["HelpFeedbackErrorAreaPlaceholder"];

	/// <summary>Gets the selected feedback message field label.</summary>
	public string MessageLabel => _localization["HelpFeedbackMessage"];

	/// <summary>Gets the selected message placeholder.</summary>
	public string MessagePlaceholder => _localization[Kind == FeedbackKind.Error ? "HelpFeedbackErrorMessagePlaceholder" : "HelpFeedbackSuggestionMessagePlaceholder"];

	/// <summary>Gets the optional contact field label.</summary>
	public string ContactLabel => _localization["HelpFeedbackContact"];

	/// <summary>Gets the optional contact instructions.</summary>
	public string ContactDescription => _localization["HelpFeedbackContactDescription"];

	/// <summary>Gets the technical-information disclosure.</summary>
	public string TechnicalInformationMessage => _localization["HelpFeedbackTechnicalInformation"];

	/// <summary>Gets the submit command label.</summary>
	public string SubmitLabel => _localization["HelpFeedbackSubmit"];

	/// <summary>Gets the submission privacy notice.</summary>
	public string PrivacyMessage => _localization["HelpFeedbackPrivacy"];

	/// <summary>Gets the selected feedback kind.</summary>
	public FeedbackKind Kind => SelectedTabIndex == 0
		? FeedbackKind.Error
		: FeedbackKind.Suggestion;

	/// <summary>Gets or sets the selected form-tab index.</summary>
	public int SelectedTabIndex
	{
		get => _selectedTabIndex;
		set
		{
			// Any index other than 1 is treated as the error tab, so Kind only ever sees 0 or 1.
			var selectedTabIndex = value == 1 ? 1 : 0;
			if (_selectedTabIndex == selectedTabIndex)
			{
				return;
			}

			_ = this.RaiseAndSetIfChanged(ref _selectedTabIndex, selectedTabIndex);
			// Description, Contact and the placeholder all depend on Kind, so switching tabs has
			// to refresh them even though their stored values did not change.
			this.RaisePropertyChanged(nameof(Kind));
			this.RaisePropertyChanged(nameof(IsErrorSelected));
			this.RaisePropertyChanged(nameof(IsSuggestionSelected));
			this.RaisePropertyChanged(nameof(Description));
			this.RaisePropertyChanged(nameof(Contact));
			this.RaisePropertyChanged(nameof(MessagePlaceholder));
			// Revalidation is needed because the area rule and the Description and Contact rules
			// depend on the tab that is now active.
			Validator?.Revalidate();
			ResetResult();
		}
	}

	/// <summary>Gets or sets a value indicating whether the error tab is selected.</summary>
	public bool IsErrorSelected
	{
		get => Kind == FeedbackKind.Error;
		set
		{
			// A false value is ignored, so clearing one option never changes the tab on its own.
			if (value)
			{
				SelectedTabIndex = 0;
			}
		}
	}

	/// <summary>Gets or sets a value indicating whether the suggestion tab is selected.</summary>
	public bool IsSuggestionSelected
	{
		get => Kind == FeedbackKind.Suggestion;
		set
		{
			if (value)
			{
				SelectedTabIndex = 1;
			}
		}
	}

	/// <summary>Gets available product areas for error reports.</summary>
	public IReadOnlyList<FeedbackErrorAreaOption> ErrorAreas => _errorAreas;

	/// <summary>Gets or sets the selected error area.</summary>
	public FeedbackErrorAreaOption? SelectedErrorArea
	{
		get => _selectedErrorArea;
		set
		{
			if (Equals(_selectedErrorArea, value))
			{
				return;
			}

			_ = this.RaiseAndSetIfChanged(ref _selectedErrorArea, value);
			Validator?.Revalidate();
			ResetResult();
		}
	}

	/// <summary>Gets or sets the selected feedback message.</summary>
	public string Description
	{
		// Each tab keeps its own draft text, so switching tabs does not lose what was typed in
		// either one.
		get => Kind == FeedbackKind.Error ? _errorDescription : _suggestionDescription;
		set
		{
			if (Kind == FeedbackKind.Error)
			{
				SetValidatedField(ref _errorDescription, value, nameof(Description));
			}
			else
			{
				SetValidatedField(ref _suggestionDescription, value, nameof(Description));
			}
		}
	}

	/// <summary>Gets or sets optional follow-up contact information for error reports.</summary>
	public string Contact
	{
		// Contact reads empty on the suggestion tab and writes there are dropped, so a suggestion
		// never sends contact details.
		get => Kind == FeedbackKind.Error ? _errorContact : string.Empty;
		set
		{
			if (Kind == FeedbackKind.Error)
			{
				SetValidatedField(ref _errorContact, value, nameof(Contact));
			}
		}
	}

	/// <summary>Gets a value indicating whether submission is in progress.</summary>
	public bool IsBusy => _isBusy;

	/// <summary>Gets a value indicating whether the last submission succeeded.</summary>
	public bool IsSuccess => _isSuccess;

	/// <summary>Gets submission status or error text.</summary>
	public string Status => _status;

	/// <summary>Gets a value indicating whether the optional service is configured.</summary>
	public bool IsConfigured => _submissionService.IsConfigured;

	/// <summary>Gets a value indicating whether submission can be attempted.</summary>
	public bool CanSubmit => IsConfigured && !IsBusy && (Validator?.IsValid ?? false);

	/// <summary>Gets the submission command.</summary>
	public ReactiveCommand<RxVoid, RxVoid> SubmitCommand { get; }

	private IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<FeedbackViewModel>();
		builder.RuleFor(viewModel => viewModel.SelectedErrorArea)
			.Must(value => Kind != FeedbackKind.Error || value is not null)
			.WithMessage(_localization["HelpFeedbackErrorAreaInvalid"]);
		builder.RuleFor(viewModel => viewModel.Description)
			.Must(SupportMessageValidation.IsValidDescription)
			.WithMessage(_localization["HelpFeedbackMessageInvalid"]);
		builder.RuleFor(viewModel => viewModel.Contact)
			.Must(SupportMessageValidation.IsValidContact)
			.WithMessage(_localization["HelpFeedbackContactInvalid"]);
		return builder.Build(this);
	}

	private void SetValidatedField(ref string field, string value, string propertyName)
	{
		if (field == value)
		{
			return;
		}

		_ = this.RaiseAndSetIfChanged(ref field, value, propertyName);
		// Every edit clears the previous result, so an old success or failure message never stays
		// under changed input.
		Validator?.Revalidate();
		ResetResult();
	}

	private void ResetResult()
	{
		_isSuccess = false;
		_status = string.Empty;
		this.RaisePropertyChanged(nameof(IsSuccess));
		this.RaisePropertyChanged(nameof(Status));
		this.RaisePropertyChanged(nameof(CanSubmit));
	}

	private async Task SubmitAsync()
	{
		// Validation runs again here so that CanSubmit reflects the current input, even if the
		// command is invoked directly.
		Validator?.Revalidate();
		if (!CanSubmit)
		{
			return;
		}

		// The tab can change while the report is sent; the draft that was sent is the one cleared.
		var kind = Kind;
		SetBusy(true);
		_isSuccess = false;
		_status = _localization["HelpFeedbackSending"];
		RaiseResultProperties();

		try
		{
			// Client context is collected only for error reports; suggestions are sent without it.
			var context = Kind == FeedbackKind.Error
				? _contextProvider.Get(_applicationVersion)
				: null;
			var receipt = await _submissionService.SubmitAsync(new FeedbackSubmission(
				_clientReportId,
				_clientIdentity.Id,
				Kind,
				Kind == FeedbackKind.Error ? SelectedErrorArea?.Id : null,
				SupportMessageValidation.Normalize(Description),
				string.IsNullOrWhiteSpace(Contact)
					? null
					: SupportMessageValidation.Normalize(Contact),
				context));
			_isSuccess = true;
			_status = string.Format(CultureInfo.CurrentCulture, _localization["HelpFeedbackSent"], receipt.Reference);
			ClearAfterSuccess(kind);
		}
		catch (SupportServiceException)
		{
			_status = _localization["HelpFeedbackFailed"];
		}
		finally
		{
			SetBusy(false);
			RaiseResultProperties();
		}
	}

	private void ClearAfterSuccess(FeedbackKind kind)
	{
		// Only the tab that was submitted is cleared, so the draft on the other tab is kept.
		if (kind == FeedbackKind.Error)
		{
			_errorDescription = string.Empty;
			_errorContact = string.Empty;
			// The backing field is written directly, so ResetResult does not run and the success
			// status stays visible.
			_selectedErrorArea = null;
			this.RaisePropertyChanged(nameof(SelectedErrorArea));
		}
		else
		{
			_suggestionDescription = string.Empty;
		}

		// A fresh identifier marks the next report as a separate submission.
		_clientReportId = Guid.NewGuid();
		this.RaisePropertyChanged(nameof(Description));
		this.RaisePropertyChanged(nameof(Contact));
		Validator?.Revalidate();
	}

	private IReadOnlyList<FeedbackErrorAreaOption> CreateErrorAreas()
	{
		return
		[
			CreateErrorArea("application", "HelpFeedbackErrorAreaApplication"),
			CreateErrorArea("connection", "HelpFeedbackErrorAreaConnection"),
			CreateErrorArea("installation", "HelpFeedbackErrorAreaInstallation"),
			CreateErrorArea("management", "HelpFeedbackErrorAreaManagement"),
			CreateErrorArea("components", "HelpFeedbackErrorAreaComponents"),
			CreateErrorArea("update", "HelpFeedbackErrorAreaUpdate"),
			CreateErrorArea("backup", "HelpFeedbackErrorAreaBackup"),
			CreateErrorArea("restore", "HelpFeedbackErrorAreaRestore"),
			CreateErrorArea("help", "HelpFeedbackErrorAreaHelp"),
			CreateErrorArea("other", "HelpFeedbackErrorAreaOther"),
			CreateErrorArea("unknown", "HelpFeedbackErrorAreaUnknown")
		];
	}

	private FeedbackErrorAreaOption CreateErrorArea(string id, string localizationKey) => new(
		id,
		_localization[localizationKey]);

	private void RefreshErrorAreas()
	{
		// The selection is matched by Id rather than by reference, because the rebuilt options are
		// new instances with translated labels.
		var selectedId = SelectedErrorArea?.Id;
		_errorAreas = CreateErrorAreas();
		// If the previous Id is missing or null, the selection becomes null.
		_selectedErrorArea = _errorAreas.FirstOrDefault(area =>
			string.Equals(area.Id, selectedId, StringComparison.Ordinal));
		this.RaisePropertyChanged(nameof(ErrorAreas));
		this.RaisePropertyChanged(nameof(SelectedErrorArea));
	}

	private void SetBusy(bool value)
	{
		_isBusy = value;
		this.RaisePropertyChanged(nameof(IsBusy));
		this.RaisePropertyChanged(nameof(CanSubmit));
	}

	private void RaiseResultProperties()
	{
		this.RaisePropertyChanged(nameof(Status));
		this.RaisePropertyChanged(nameof(IsSuccess));
		this.RaisePropertyChanged(nameof(CanSubmit));
	}
}
