/*
 * Centers a dialog popup inside its anchor size and rounds both offsets to whole physical pixels,
 * reading the render scale from the provider on every call.
 */
using Avalonia;
using DialogHostAvalonia.Positioners;

namespace Selrevia.App.Services.Dialogs;

internal sealed class PixelSnappedCenteredDialogPopupPositioner(Func<double> renderScalingProvider)
	: IDialogPopupPositioner
{
	public Rect Update(Size anchorRectangle, Size size)
	{
		var renderScaling = renderScalingProvider();
		// A NaN, infinite, zero or negative scale falls back to 1, which avoids dividing by zero.
		if (!double.IsFinite(renderScaling) || renderScaling <= 0d)
		{
			renderScaling = 1d;
		}

		var horizontalOffset = (anchorRectangle.Width - size.Width) / 2d;
		var verticalOffset = (anchorRectangle.Height - size.Height) / 2d;
		horizontalOffset = SnapToPhysicalPixel(horizontalOffset, renderScaling);
		verticalOffset = SnapToPhysicalPixel(verticalOffset, renderScaling);

		return new Rect(new Point(horizontalOffset, verticalOffset), size);
	}

	/// <summary>
	/// With scale 1.5, an offset of 10.3 becomes 15.45 physical pixels, rounds to 15, and returns
	/// 10.0.
	/// </summary>
	private static double SnapToPhysicalPixel(double coordinate, double renderScaling)
		=> Math.Round(coordinate * renderScaling, MidpointRounding.AwayFromZero) / renderScaling;
}
