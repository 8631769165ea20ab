/*
 * Maps one futures trade from its single-letter JSON keys into price, side code, quantity and
 * timestamp.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Futures;

internal sealed class MexcFuturesTradeMessage
{
    private decimal price;
    private int side;
    private decimal quantity;
    private long timestamp;

    [DataMember(Name = "p")]
    public decimal Price
    {
        get => price;
        set => price = value;
    }

    /// <summary>
    /// Side arrives as an integer code from the "T" key and is kept unconverted.
    /// </summary>
    [DataMember(Name = "T")]
    public int Side
    {
        get => side;
        set => side = value;
    }

    [DataMember(Name = "v")]
    public decimal Quantity
    {
        get => quantity;
        set => quantity = value;
    }

    [DataMember(Name = "t")]
    public long Timestamp
    {
        get => timestamp;
        set => timestamp = value;
    }
}
