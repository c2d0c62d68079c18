// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
using System.Linq.Expressions;
using ReactiveValidation.Interfaces;

namespace ReactiveValidation;

/// <summary>Collects property rules for <typeparamref name="TObject"/> and builds a validator for one instance.</summary>
/// <typeparam name="TObject">The validated object type.</typeparam>
public sealed class ValidationBuilder<TObject>
	where TObject : class
{
	private readonly List<IPropertyRule<TObject>> _rules = [];

	/// <summary>Starts a rule for the property that <paramref name="property"/> reads.</summary>
	/// <param name="property">A member access on the object, e.g. <c>viewModel =&gt; viewModel.Name</c>.</param>
	/// <returns>The rule, to which checks are added with <c>Must</c> and messages with <c>WithMessage</c>.</returns>
	public IRuleBuilder<TObject, TProp> RuleFor<TProp>(Expression<Func<TObject, TProp>> property)
	{
		ArgumentNullException.ThrowIfNull(property);
		var body = property.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert
			? convert.Operand
			: property.Body;
		if (body is not MemberExpression member || member.Expression != property.Parameters[0])
		{
			throw new ArgumentException("The expression must read a property of the validated object.", nameof(property));
		}

		var rule = new PropertyRule<TObject, TProp>(member.Member.Name, property.Compile());
		_rules.Add(rule);
		return rule;
	}

	/// <summary>Builds a validator for <paramref name="instance"/> and validates it once.</summary>
	/// <param name="instance">The object whose current property values the rules check.</param>
	public IObjectValidator Build(TObject instance)
	{
		ArgumentNullException.ThrowIfNull(instance);
		var validator = new ObjectValidator<TObject>(instance, [.. _rules]);
		validator.Revalidate();
		return validator;
	}
}

/// <summary>A rule that reports messages for one property of an instance.</summary>
internal interface IPropertyRule<in TObject>
{
	string PropertyName { get; }

	IEnumerable<ValidationMessage> Check(TObject instance);
}

/// <summary>The checks of one property; each failed check yields its message.</summary>
internal sealed class PropertyRule<TObject, TProp>(string propertyName, Func<TObject, TProp> getter)
	: IRuleBuilder<TObject, TProp>, IPropertyRule<TObject>
{
	private readonly List<(Func<TProp, bool> Predicate, ValidationMessage? Message)> _checks = [];

	public string PropertyName { get; } = propertyName;

	void IRuleBuilder<TObject, TProp>.AddCheck(Func<TProp, bool> predicate) => _checks.Add((predicate, null));

	void IRuleBuilder<TObject, TProp>.SetLastMessage(string message, ValidationMessageType type)
	{
		if (_checks.Count == 0)
		{
			throw new InvalidOperationException("WithMessage needs a check before it, e.g. Must(...).");
		}

		_checks[^1] = (_checks[^1].Predicate, new ValidationMessage(message, type));
	}

	public IEnumerable<ValidationMessage> Check(TObject instance)
	{
		var value = getter(instance);
		foreach (var (predicate, message) in _checks)
		{
			if (!predicate(value))
			{
				yield return message ?? new ValidationMessage($"{PropertyName} is not valid.", ValidationMessageType.Error);
			}
		}
	}
}

/// <summary>Runs the rules against one instance and keeps the messages of the last run.</summary>
internal sealed class ObjectValidator<TObject> : IObjectValidator
{
	private readonly TObject _instance;
	private readonly IReadOnlyList<IPropertyRule<TObject>> _rules;
	private readonly Dictionary<string, IReadOnlyList<ValidationMessage>> _messages = new(StringComparer.Ordinal);

	public ObjectValidator(TObject instance, IReadOnlyList<IPropertyRule<TObject>> rules)
	{
		_instance = instance;
		_rules = rules;
		PropertyNames = rules.Select(rule => rule.PropertyName).Distinct(StringComparer.Ordinal).ToArray();
	}

	public event EventHandler<System.ComponentModel.DataErrorsChangedEventArgs>? ErrorsChanged;

	public bool IsValid => _messages.Values.All(list => list.All(message => message.Type != ValidationMessageType.Error));

	public IReadOnlyCollection<string> PropertyNames { get; }

	public void Revalidate()
	{
		// All rules run on every call, because a check may read other properties (e.g. the selected tab).
		var changed = new List<string>();
		foreach (var propertyName in PropertyNames)
		{
			IReadOnlyList<ValidationMessage> current = _rules
				.Where(rule => rule.PropertyName == propertyName)
				.SelectMany(rule => rule.Check(_instance))
				.ToArray();
			var previous = GetMessages(propertyName);
			if (!previous.SequenceEqual(current))
			{
				changed.Add(propertyName);
			}

			_messages[propertyName] = current;
		}

		// Raised after all properties are updated, so that a handler reading IsValid sees the new state.
		foreach (var propertyName in changed)
		{
			ErrorsChanged?.Invoke(this, new System.ComponentModel.DataErrorsChangedEventArgs(propertyName));
		}
	}

	public IReadOnlyList<ValidationMessage> GetMessages(string propertyName) =>
		_messages.TryGetValue(propertyName, out var messages) ? messages : [];
}
