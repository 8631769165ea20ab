/*
 * Applies a uniform canvas scale either immediately on a CanvasCommandList's state canvas or as a
 * queued command run later; nothing happens when no state canvas is available.
 */
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

public sealed class ScaleCommand(float scale) : IRenderCommand
{
    public void Execute(SKCanvas canvas)
    {
        canvas.Scale(scale);
    }

    internal static void Add(List<IRenderCommand> res, float scale)
    {
        if (res is CanvasCommandList state)
        {
            if (state.TryGetStateCanvas(out var canvas))
            {
                canvas.Scale(scale);
            }

            return;
        }

        res.Add(new ScaleCommand(scale));
    }
}
