/*
 * Holds a display title, a hint string formed by appending "Hint" to the title, and depth info.
 */
using TradeApp.TradingSystem.Exchanges;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class DOMDepthInfoViewModel
{
    public DOMDepthInfoViewModel(string title, DomDepthInfo depthInfo)
    {
        Title = title;
        Hint = title + "Hint";
        DepthInfo = depthInfo;
    }

    public string Title { init; get; }
    public string Hint { init; get; }
    public DomDepthInfo DepthInfo { init; get; }
}
