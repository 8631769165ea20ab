using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace TradeApp.Core.Render;

/// <summary>
/// Provides extension methods and utility functions for color conversion, manipulation, and computation.
/// Includes methods for adjusting color saturation and value, generating sets of colors based on base color and light/dark
/// mode, and converting colors between Avalonia and SkiaSharp formats.
/// </summary>
internal static partial class GraphicsExtensions
{
    /// <summary>
    /// Creates a new color by adjusting the saturation of the specified color by a given percentage.
    /// </summary>
    /// <param name="color">The source color whose saturation will be modified.</param>
    /// <param name="percent">The percentage of the current saturation to apply. Values above 100 increase saturation; values below 100 decrease
    /// saturation.</param>
    /// <returns>A new color instance with the adjusted saturation. The hue, brightness, and alpha components remain unchanged.</returns>
    public static Color PercentSaturation(Color color, int percent)
    {
        // Hue is kept in degrees and saturation and value in the range 0 to 1, so only saturation
        // is scaled here and the hue and brightness pass through unchanged.
        var (h, s, v) = Rgb2Hsv(color);

        // A percent of 100 keeps the saturation, 50 halves it and 0 turns the colour grey. For
        // example, s = 0.6 with percent 150 gives 0.9.
        s *= percent / 100f;

        // The clamp stops values above 100 from pushing saturation past 1. Negative percents come
        // out grey instead of inverting the colour.
        s = Math.Min(s, 1);
        s = Math.Max(s, 0);

        var (r, g, b) = Hsv2Rgb(h, s, v);

        // The channels come back in the range 0 to 1 and the cast truncates rather than rounds. A
        // channel of 0.999 becomes 254, so a round trip at 100 percent can come out one step
        // darker.
        return Color.FromArgb(color.A, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    /// <summary>
    /// Returns a new color by adjusting the brightness (value) of the specified color by the given percentage.
    /// </summary>
    /// <param name="color">The source color to adjust.</param>
    /// <param name="percent">The percentage of the current brightness to apply. Values above 100 lighten and values below 100 darken the color.</param>
    /// <returns>A new <see cref="Color"/> instance representing the adjusted color.</returns>
    public static Color PercentValue(Color color, int percent)
    {
        // Only value is scaled here. Saturation is clamped below as well, but Rgb2Hsv already
        // returns it in the range 0 to 1.
        var (h, s, v) = Rgb2Hsv(color);

        // For example, v = 0.8 with percent 125 gives 1.0. Any percent above the point where v
        // reaches 1 gives the same colour.
        v *= percent / 100d;

        s = Math.Min(s, 1);
        s = Math.Max(s, 0);
        // The clamp caps value at 1, so lightening a colour that is already at full brightness
        // leaves it unchanged.
        v = Math.Min(v, 1);
        v = Math.Max(v, 0);

        var (r, g, b) = Hsv2Rgb(h, s, v);

        return Color.FromArgb(color.A, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    /// <summary>
    /// Generates a set of colors by applying saturation or value adjustments based on the specified brightness mode.
    /// </summary>
    /// <param name="color">The base color from which to generate new variations.</param>
    /// <param name="isLight">A value indicating whether to adjust the saturation (true) or the value (false).</param>
    /// <param name="values">An array of percentage values used to adjust the base color. Each value is used to generate a corresponding color
    /// variation.</param>
    /// <returns>An array of <see cref="Color"/> objects representing the generated color variations. The array contains one color for each value in <paramref name="values"/>.</returns>
    public static Color[] GenerateColors(Color color, bool isLight, int[] values)
    {
        // The result has one entry per percent, in the same order. An empty array gives an empty
        // result.
        var clrs = new Color[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            // In light mode the shades differ in saturation, and in dark mode they differ in
            // brightness. The alpha of the base colour is kept in both cases.
            clrs[i] = isLight ? PercentSaturation(color, values[i]) : PercentValue(color, values[i]);
        }

        return clrs;
    }

    /// <summary>
    /// Converts an Avalonia <see cref="Color"/> to a SkiaSharp <see cref="SKColor"/>.
    /// </summary>
    /// <param name="color">The <see cref="Color"/> instance to convert to a <see cref="SKColor"/>.</param>
    /// <returns>An <see cref="SKColor"/> representing the same RGBA values as the specified <see cref="Color"/>.</returns>
    public static SKColor GetSkColor(Color color) => new(color.R, color.G, color.B, color.A);

    /// <summary>
    /// An open path through the points in order: a move to the first, lines to the rest.
    /// </summary>
    public static SKPath ToSKPath(this Span<Point> points)
    {
        var path = new SKPath();
        for (var i = 0; i < points.Length; i++)
        {
            if (i == 0)
                path.MoveTo((float)points[i].X, (float)points[i].Y);
            else
                path.LineTo((float)points[i].X, (float)points[i].Y);
        }

        return path;
    }

    /// <summary>
    /// Draws an open path through the specified points using the given paint style.
    /// </summary>
    /// <param name="canvas">The <see cref="SKCanvas"/> on which to draw the path.</param>
    /// <param name="points">An array of <see cref="Point"/> values that define the vertices of the path. Must contain at least two points.</param>
    /// <param name="paint">The <see cref="SKPaint"/> object that specifies the stroke and style of the drawn path.</param>
    public static void DrawPath(this SKCanvas canvas, Point[] points, SKPaint paint)
    {
        // Paths with fewer than two points are skipped rather than drawn, so a null-free empty or
        // single-point input draws nothing.
        if (points.Length < 2) return;

        using var path = points.AsSpan().ToSKPath();

        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Draws an open path through the specified points using the given paint style.
    /// </summary>
    /// <param name="canvas">The canvas on which to draw the path.</param>
    /// <param name="points">A list of points that define the path to draw. Must contain at least two points.</param>
    /// <param name="paint">The paint style and stroke settings to use when drawing the path.</param>
    public static void DrawPath(this SKCanvas canvas, List<Point> points, SKPaint paint)
    {
        if (points.Count < 2) return;

        // CollectionsMarshal.AsSpan exposes the list's backing storage without copying. The list
        // must not be resized while the span is in use.
        using var path = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(points).ToSKPath();

        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Fills a closed region defined by the specified points on the canvas using the given paint style.
    /// </summary>
    /// <param name="canvas">The canvas on which to draw the filled path.</param>
    /// <param name="points">An array of points that define the vertices of the closed path to fill. Must contain at least two points.</param>
    /// <param name="paint">The paint object that specifies the fill style and color for the path. Must not be null.</param>
    public static void FillPath(this SKCanvas canvas, Point[] points, SKPaint paint)
    {
        // The method is identical to DrawPath, so whether the region is filled depends on the
        // style of the given paint, not on this method.
        if (points.Length < 2) return;

        using var path = points.AsSpan().ToSKPath();

        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Draws a line between two points on the canvas using the specified paint style.
    /// </summary>
    /// <param name="canvas">The SKCanvas on which to draw the line.</param>
    /// <param name="begin">The starting point of the line.</param>
    /// <param name="end">The ending point of the line.</param>
    /// <param name="paint">The paint used to draw the line, including color and stroke width.</param>
    public static void DrawLine(this SKCanvas canvas, Point begin, Point end, SKPaint paint)
    {
        // A zero-length line is skipped.
        if (begin.Equals(end)) return;

        // The coordinates are truncated to whole pixels before drawing, so 10.9 becomes 10.
        canvas.DrawLine((int)begin.X, (int)begin.Y, (int)end.X, (int)end.Y, paint);
    }

    /// <summary>
    /// Converts a color to its hue (degrees), saturation and value components.
    /// </summary>
    /// <param name="color">The color to convert.</param>
    /// <returns>The hue in degrees, and the saturation and value in the range 0 to 1.</returns>
    private static (double H, double S, double V) Rgb2Hsv(Color color)
    {
        // A grey colour has max equal to min, so the hue divisions below become 0/0 and produce
        // NaN for h.
        var max = Math.Max(color.G, Math.Max(color.R, color.B));
        var min = Math.Min(color.G, Math.Min(color.R, color.B));

        double h;
        // Ties go to red first and then green, so the branch order decides which formula is used
        // when two channels share the maximum.
        if (max == color.R)
        {
            // Adding 360 keeps hue non-negative when blue exceeds green. For example, a
            // red-dominant colour with g < b gives a hue between 300 and 360.
            h = color.G >= color.B
                ? 60d * (color.G - color.B) / (max - min)
                : 60d * (color.G - color.B) / (max - min) + 360d;
        }
        else if (max == color.G)
        {
            h = 60d * (color.B - color.R) / (max - min) + 120d;
        }
        else
        {
            h = 60d * (color.R - color.G) / (max - min) + 240d;
        }

        // Black has max equal to 0, so saturation is defined as 0 to avoid dividing by zero.
        var s = max == 0 ? 0d : 1d - 1d * min / max;
        var v = max / 255d;

        return (h, s, v);
    }

    /// <summary>
    /// Converts hue (degrees), saturation and value components to red, green and blue components in the range 0 to 1.
    /// </summary>
    /// <param name="h">The hue in degrees.</param>
    /// <param name="s">The saturation in the range 0 to 1.</param>
    /// <param name="v">The value in the range 0 to 1.</param>
    /// <returns>The red, green and blue components in the range 0 to 1.</returns>
    private static (double R, double G, double B) Hsv2Rgb(double h, double s, double v)
    {
        // The value min is the lowest channel. The other two channels are v and a point that moves
        // linearly between min and v inside each 60 degree sector.
        var min = (1d - s) * v;
        // The cast to int drops the fractional degree within the sector. For example, h = 90.7
        // uses an offset of 30, and delta is half of v - min.
        var delta = (v - min) * ((int)h % 60) / 60d;
        var rising = min + delta;
        var falling = v - delta;

        // The modulo 6 maps 360 to sector 0. A NaN hue casts to an unspecified integer, and any
        // result outside 0 to 4 falls into the last arm.
        return ((int)(h / 60d) % 6) switch
        {
            0 => (v, rising, min),
            1 => (falling, v, min),
            2 => (min, v, rising),
            3 => (min, falling, v),
            4 => (rising, min, v),
            _ => (v, min, falling)
        };
    }
}
