using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot
{
    /// <summary>
    /// Represents a single order book level (ask/bid row) in Upbit spot REST response.
    /// </summary>
    internal sealed record UpBitOrderBookResponseEntry
    {
        /// <summary>
        /// Ask price at this level.
        /// </summary>
        [DataMember(Name = "ask_price")]
        public decimal AskPrice { get; set; }

        /// <summary>
        /// Bid price at this level.
        /// </summary>
        [DataMember(Name = "bid_price")]
        public decimal BidPrice { get; set; }

        /// <summary>
        /// Ask quantity at this level.
        /// </summary>
        [DataMember(Name = "ask_size")]
        public decimal AskQuantity { get; set; }

        /// <summary>
        /// Bid quantity at this level.
        /// </summary>
        [DataMember(Name = "bid_size")]
        public decimal BidQuantity { get; set; }
    }
}
