/*
 * Color arithmetic helpers: Average takes the truncated integer mean of each channel, and Combine
 * alpha-blends a foreground over a background, returning an opaque color.
 */
using System.Drawing;

namespace MonoScan
{
	public class Colors
	{
		public static Color Average(Color color1, Color color2)
		{
			return Color.FromArgb((color1.A + color2.A) / 2, (color1.R + color2.R) / 2, (color1.G + color2.G) / 2, (color1.B + color2.B) / 2);
		}

		public static Color Average(int alpha, Color color1, Color color2)
		{
			return Color.FromArgb(alpha, (color1.R + color2.R) / 2, (color1.G + color2.G) / 2, (color1.B + color2.B) / 2);
		}

		public static Color Combine(Color foregroundColor, Color backgroundColor)
		{
			// Example: foreground alpha 128 and red 255 over background red 0 gives (128*255 +
			// 127*0)/255 = 128.
			return Color.FromArgb(
				(foregroundColor.A * foregroundColor.R + (255 - foregroundColor.A) * backgroundColor.R) / 255,
				(foregroundColor.A * foregroundColor.G + (255 - foregroundColor.A) * backgroundColor.G) / 255,
				(foregroundColor.A * foregroundColor.B + (255 - foregroundColor.A) * backgroundColor.B) / 255);
		}
	}
}
