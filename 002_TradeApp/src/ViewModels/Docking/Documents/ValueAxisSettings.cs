/*
 * Holds price and volume bounds for a value axis, along with a manual flag and an integer hash; it
 * has no logic of its own.
 */
namespace TradeApp.ViewModels.Docking.Documents;

internal class ValueAxisSettings
{
    internal int DataHash { get; set; }

    internal bool IsManual { get; set; }

    internal decimal MaxPrice { get; set; }
    internal decimal MinPrice { get; set; }

    internal decimal MaxVolume { get; set; }
    internal decimal MinVolume { get; set; }
}
