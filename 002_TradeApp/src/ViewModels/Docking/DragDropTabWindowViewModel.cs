/*
 * Holds a settable tab title, storing an empty string when constructed with null.
 */
namespace TradeApp.ViewModels.Docking;

internal sealed class DragDropTabWindowViewModel
{
    public DragDropTabWindowViewModel(string tabTitle)
    {
        TabTitle = tabTitle ?? string.Empty;
    }

    public string TabTitle { get; set; }
}
