// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
using ReactiveValidation.Interfaces;

namespace ReactiveValidation.Extensions;

/// <summary>Fluent checks and messages for a property rule.</summary>
public static class RuleBuilderExtensions
{
	/// <summary>Adds a check: the property is valid only while <paramref name="predicate"/> returns true for its value.</summary>
	/// <returns>The same rule, for <see cref="WithMessage{TObject, TProp}"/>.</returns>
	public static IRuleBuilder<TObject, TProp> Must<TObject, TProp>(
		this IRuleBuilder<TObject, TProp> rule,
		Func<TProp, bool> predicate)
	{
		ArgumentNullException.ThrowIfNull(rule);
		ArgumentNullException.ThrowIfNull(predicate);
		rule.AddCheck(predicate);
		return rule;
	}

	/// <summary>Sets the message that the check added last reports when it fails.</summary>
	/// <param name="rule">The rule.</param>
	/// <param name="message">The text shown to the user.</param>
	/// <param name="type">Error (default) or warning.</param>
	/// <returns>The same rule.</returns>
	public static IRuleBuilder<TObject, TProp> WithMessage<TObject, TProp>(
		this IRuleBuilder<TObject, TProp> rule,
		string message,
		ValidationMessageType type = ValidationMessageType.Error)
	{
		ArgumentNullException.ThrowIfNull(rule);
		ArgumentNullException.ThrowIfNull(message);
		rule.SetLastMessage(message, type);
		return rule;
	}
}
