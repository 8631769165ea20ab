/*
 * Carries a big-volume event for one Symbol to bus subscribers: the volume, its money value and
 * the price, plus the DomViewModel it belongs to. All values are set once through the constructor.
 */
namespace TradeApp.Core.Bus.Messages.Notifications;

internal sealed record BigVolumeNotificationMessage
{
    public BigVolumeNotificationMessage(long volume, System.Int128 volumeInMoney, long price, TradeApp.Models.TradingSystem.Symbol symbol, TradeApp.ViewModels.Docking.Documents.DomViewModel dom)
    {
        Volume = volume;
        VolumeInMoney = volumeInMoney;
        Price = price;
        Symbol = symbol;
        Dom = dom;
    }

    public long Volume { get; init; }

    /// <summary>
    /// Int128 rather than long, so a money amount beyond the long range still fits.
    /// </summary>
    public System.Int128 VolumeInMoney { get; init; }

    public long Price { get; init; }

    public TradeApp.Models.TradingSystem.Symbol Symbol { get; init; }
    
    public TradeApp.ViewModels.Docking.Documents.DomViewModel Dom { get; init; }
}
