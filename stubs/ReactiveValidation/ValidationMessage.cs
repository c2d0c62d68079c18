// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
namespace ReactiveValidation;

/// <summary>Kind of a validation message: an error blocks the object, a warning only informs.</summary>
public enum ValidationMessageType
{
	/// <summary>The value is invalid; <see cref="IObjectValidator.IsValid"/> is false while one exists.</summary>
	Error,

	/// <summary>The value is accepted but worth a note; it does not make the object invalid.</summary>
	Warning,
}

/// <summary>One message produced by a failed rule check.</summary>
/// <param name="Text">The text shown to the user.</param>
/// <param name="Type">Whether the message is an error or a warning.</param>
public sealed record ValidationMessage(string Text, ValidationMessageType Type)
{
	/// <summary>Returns the message text, so that views that show the message object show its text.</summary>
	public override string ToString() => Text;
}
