// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
namespace ReactiveValidation.Interfaces;

/// <summary>
/// The rule of one property, as returned by <see cref="ValidationBuilder{TObject}.RuleFor{TProp}"/>; checks and
/// messages are added with the extension methods in <c>ReactiveValidation.Extensions</c>.
/// </summary>
/// <typeparam name="TObject">The validated object type.</typeparam>
/// <typeparam name="TProp">The property type.</typeparam>
public interface IRuleBuilder<TObject, TProp>
{
	/// <summary>Adds a check that fails when <paramref name="predicate"/> returns false.</summary>
	internal void AddCheck(Func<TProp, bool> predicate);

	/// <summary>Sets the message and type of the check added last.</summary>
	internal void SetLastMessage(string message, ValidationMessageType type);
}
