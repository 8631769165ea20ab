/*
 * Reads the market-order maximum quantity from a parsed map and stores it on the symbol, apart
 * from the general maximum the lot-size filter sets.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures.Filters;

internal sealed record AsterFuturesSymbolMarketLotSizeFilter : AsterFuturesSymbolFilter
{
    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }

    /// <summary>
    /// A missing "maxQty" key throws from the indexer.
    /// </summary>
    public static AsterFuturesSymbolMarketLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        return new AsterFuturesSymbolMarketLotSizeFilter()
        {
            MaxQuantity = NumericUtility.ParseDecimal(values["maxQty"].ToString())
        };
    }
    
    public void Attach(ref Symbol symbol)
    {
        symbol.MarketMaxQuantity = MaxQuantity;
    }
}
