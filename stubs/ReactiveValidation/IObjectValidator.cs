// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
using System.ComponentModel;

namespace ReactiveValidation;

/// <summary>Validates the properties of one object against the rules it was built with.</summary>
public interface IObjectValidator
{
	/// <summary>Gets whether the last validation produced no message of type <see cref="ValidationMessageType.Error"/>.</summary>
	bool IsValid { get; }

	/// <summary>Gets the names of the properties that have rules.</summary>
	IReadOnlyCollection<string> PropertyNames { get; }

	/// <summary>Raised for each property whose messages changed during a validation.</summary>
	event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

	/// <summary>Checks every rule again against the object's current values.</summary>
	void Revalidate();

	/// <summary>Gets the messages of the last validation for one property (empty when it passed).</summary>
	/// <param name="propertyName">The property name.</param>
	IReadOnlyList<ValidationMessage> GetMessages(string propertyName);
}
