using Avalonia;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Controls.Docking;

/// <summary>
/// Tab header of a tab group: the document tab header, under which the group's selector opens,
/// 15 px right of its left edge and 5 px below it.
/// </summary>
public class TabGroupStripItemControl : TabDocumentStripItemControl
{
    internal void OpenGroupSelector()
    {
        if (DataContext is TabGroupViewModel viewModel)
        {
            viewModel.OpenGroupsSelector(this, new Point(Bounds.BottomLeft.X + 15, Bounds.BottomRight.Y + 5));
        }
    }
}
