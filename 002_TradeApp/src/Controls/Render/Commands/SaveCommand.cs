/*
 * Saves canvas state either as a queued command whose Execute stores the save count in Result for
 * a linked RestoreCommand, or immediately on a CanvasCommandList's state canvas.
 */
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

public sealed class SaveCommand: IRenderCommand
{
    public int Result { get; set; }

    public void Execute(SKCanvas canvas)
    {
        Result = canvas.Save();
    }

    public RestoreCommand CreateRestore()
    {
        return new RestoreCommand(this);
    }

    /// <summary>
    /// Returns default when no state canvas is available; for a queued save the count is 0 because
    /// the restore reads the command's Result instead.
    /// </summary>
    internal static RenderSaveState Add(List<IRenderCommand> res)
    {
        if (res is CanvasCommandList state)
        {
            return state.TryGetStateCanvas(out var canvas)
                ? new RenderSaveState(null, canvas.Save())
                : default;
        }

        var command = new SaveCommand();
        res.Add(command);
        return new RenderSaveState(command, 0);
    }
}
