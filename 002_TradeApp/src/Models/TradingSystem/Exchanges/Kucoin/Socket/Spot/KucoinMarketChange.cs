/*
 * Holds market statistics decoded from JSON fields, all as decimals: change rate, high, low, open
 * price, volume and traded value.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

public record KucoinMarketChange {
    [DataMember(Name = "changeRate")]
    public decimal ChangeRate { get; set; }
    
    // Highest price.
    [DataMember(Name = "high")]
    public decimal High { get; set; }
    
    // Lowest price.
    [DataMember(Name = "low")]
    public decimal Low { get; set; }
    
    // Opening price
    [DataMember(Name = "open")]
    public decimal Open { get; set; }
    
    // Volume
    [DataMember(Name = "vol")]
    public decimal Volume { get; set; }
    
    // Amount
    [DataMember(Name = "volValue")]
    public decimal VolumeValue { get; set; }
}
