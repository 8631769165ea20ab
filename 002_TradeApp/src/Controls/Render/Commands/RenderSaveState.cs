/*
 * Carries what the matching restore needs: the queued SaveCommand, or an immediate save count.
 */
namespace TradeApp.Controls.Render.Commands;

internal readonly struct RenderSaveState(SaveCommand? command, int count)
{
    internal SaveCommand? Command => command;

    internal int Count => count;
}
