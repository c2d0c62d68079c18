// Stand-in for the ReactiveValidation package (not served on this feed), written from the program's callers.
using System.Collections;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace ReactiveValidation.Avalonia.Converters;

/// <summary>
/// Picks the border or foreground brush of a control in the error state. Values: the control's
/// <c>DataValidationErrors.Errors</c>, the error brush, the warning brush. The warning brush is returned only when
/// every item is a <see cref="ValidationMessage"/> of type <see cref="ValidationMessageType.Warning"/>; any other
/// item (an error message or an exception from another source) selects the error brush.
/// </summary>
public sealed class ValidationMessagesToBrushConverter : IMultiValueConverter
{
	/// <inheritdoc />
	public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		if (values.Count < 3)
		{
			return BindingOperations.DoNothing;
		}

		var errorBrush = values[1];
		var warningBrush = values[2];
		var items = (values[0] as IEnumerable)?.Cast<object?>().ToArray() ?? [];
		var onlyWarnings = items.Length > 0
			&& items.All(item => item is ValidationMessage { Type: ValidationMessageType.Warning });
		return onlyWarnings ? warningBrush : errorBrush;
	}
}
