/*
 * Decodes an encoded image once and draws it at the origin of an Avalonia custom draw operation,
 * leasing the Skia canvas for each render.
 */
using Avalonia;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Media;
using Avalonia.Skia;
using SkiaSharp;

namespace TradeApp.Windows.Chart;

internal sealed class LogoDrawer : ICustomDrawOperation
{
	public LogoDrawer(byte[] buffer)
	{
		Image = SKImage.FromEncodedData(buffer);
		// Bounds match the decoded image's pixel size.
		Bounds = new Rect(0, 0, Image.Width, Image.Height);
	}

	public SKImage Image { get; private set; }

	public Rect Bounds { get; init; }

	public void Dispose()
	{
		Image?.Dispose();
	}

	public bool HitTest(Point p) => true;

	/// <summary>
	/// Never reports equality with another draw operation.
	/// </summary>
	public bool Equals(ICustomDrawOperation other) => false;

	public void Render(ImmediateDrawingContext context)
	{
		var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
		using var lease = leaseFeature?.Lease();
		var skCanvas = lease?.SkCanvas;
		// Without a Skia lease nothing is drawn.
		if (skCanvas == null)
			return;

		skCanvas.DrawImage(Image, 0, 0);
	}
}
