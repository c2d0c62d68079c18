// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
using System.Collections;
using System.ComponentModel;
using ReactiveUI;

namespace ReactiveValidation;

/// <summary>
/// A ReactiveUI view model whose <see cref="Validator"/> results are published through
/// <see cref="INotifyDataErrorInfo"/>, so that bound Avalonia controls show them. Every property change
/// validates the object again.
/// </summary>
public abstract class ReactiveValidatableObject : ReactiveObject, INotifyDataErrorInfo
{
	private IObjectValidator? _validator;

	/// <summary>Initializes a new instance and starts revalidating on property changes.</summary>
	protected ReactiveValidatableObject()
	{
		PropertyChanged += (_, _) => _validator?.Revalidate();
	}

	/// <inheritdoc />
	public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

	/// <summary>
	/// Gets or sets the validator of this object. Replacing it (e.g. to rebuild messages in another language)
	/// refreshes the errors of the properties of both the old and the new validator.
	/// </summary>
	public IObjectValidator? Validator
	{
		get => _validator;
		protected set
		{
			if (ReferenceEquals(_validator, value))
			{
				return;
			}

			var previous = _validator;
			if (previous is not null)
			{
				previous.ErrorsChanged -= OnValidatorErrorsChanged;
			}

			_validator = value;
			if (value is not null)
			{
				value.ErrorsChanged += OnValidatorErrorsChanged;
				value.Revalidate();
			}

			var propertyNames = (previous?.PropertyNames ?? [])
				.Concat(value?.PropertyNames ?? [])
				.Distinct(StringComparer.Ordinal);
			foreach (var propertyName in propertyNames)
			{
				ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
			}
		}
	}

	/// <summary>Gets whether the validator reports at least one error (warnings do not count).</summary>
	public bool HasErrors => _validator is { IsValid: false };

	/// <summary>
	/// Gets the <see cref="ValidationMessage"/> objects of <paramref name="propertyName"/>. Avalonia wraps each in a
	/// DataValidationException and unwraps it again, so <c>DataValidationErrors.Errors</c> holds the message objects
	/// (text and type) that the theme's converters read.
	/// </summary>
	/// <param name="propertyName">The property name; null or empty (object-level errors) yields nothing.</param>
	public IEnumerable GetErrors(string? propertyName) =>
		_validator is null || string.IsNullOrEmpty(propertyName)
			? Array.Empty<ValidationMessage>()
			: _validator.GetMessages(propertyName);

	private void OnValidatorErrorsChanged(object? sender, DataErrorsChangedEventArgs e) => ErrorsChanged?.Invoke(this, e);
}
