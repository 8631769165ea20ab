/*
 * Restores canvas state either as a queued command or directly on a CanvasCommandList's state
 * canvas. With a linked SaveCommand it restores to the count that save's Execute stored, so that
 * save must execute first; without one it pops a single save.
 */
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

public sealed class RestoreCommand(SaveCommand? save = null) : IRenderCommand
{
    public void Execute(SKCanvas canvas)
    {
        if (save == null)
        {
            canvas.Restore();
            return;
        }

        canvas.RestoreToCount(save.Result);
    }

    internal static void Add(List<IRenderCommand> res)
    {
        if (res is CanvasCommandList state)
        {
            if (state.TryGetStateCanvas(out var canvas))
            {
                canvas.Restore();
            }

            return;
        }

        res.Add(new RestoreCommand());
    }

    /// <summary>
    /// For immediate drawing, state.Count is the value the canvas's Save returned when the state
    /// was created.
    /// </summary>
    internal static void Add(List<IRenderCommand> res, RenderSaveState state)
    {
        if (res is CanvasCommandList target)
        {
            if (target.TryGetStateCanvas(out var canvas))
            {
                canvas.RestoreToCount(state.Count);
            }

            return;
        }

        res.Add(new RestoreCommand(state.Command));
    }
}
