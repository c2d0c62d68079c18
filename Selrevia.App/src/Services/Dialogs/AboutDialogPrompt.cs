using System.Collections.Generic;

namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Contains information displayed in the About dialog.
/// </summary>
/// <param name="Title">The dialog title.</param>
/// <param name="ProductName">The product name.</param>
/// <param name="Tagline">The short branding message shown with the product.</param>
/// <param name="Version">The application version.</param>
/// <param name="VersionAccessibleName">The accessibility announcement for the application version.</param>
/// <param name="Description">The description shown with the product information.</param>
/// <param name="IsWebsiteAvailable">Whether the Selrevia website is available.</param>
/// <param name="WebsiteButtonText">The website button text.</param>
/// <param name="HelpCenterButtonText">The help center button text.</param>
/// <param name="FeedbackButtonText">The feedback button text.</param>
/// <param name="SystemInformationTitle">The heading for the system information tooltip.</param>
/// <param name="SystemInformationItems">The individual system information lines.</param>
/// <param name="SystemInformation">The system information text shown in the tooltip and copied from the info icon.</param>
/// <param name="CopyButtonText">The copy button text.</param>
/// <param name="CopiedButtonText">The copied feedback button text.</param>
/// <param name="LegalInformationTitle">The legal information heading.</param>
/// <param name="LegalInformation">The legal and third-party information text.</param>
/// <param name="CloseButtonText">The close button text.</param>
public sealed record AboutDialogPrompt(
	string Title,
	string ProductName,
	string Tagline,
	string Version,
	string VersionAccessibleName,
	string Description,
	bool IsWebsiteAvailable,
	string WebsiteButtonText,
	string HelpCenterButtonText,
	string FeedbackButtonText,
	string SystemInformationTitle,
	IReadOnlyList<AboutInformationItem> SystemInformationItems,
	string SystemInformation,
	string CopyButtonText,
	string CopiedButtonText,
	string LegalInformationTitle,
	string LegalInformation,
	string CloseButtonText);
