using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket.Spot
{
    /// <summary>
    /// Represents a ticker update message from Upbit spot WebSocket stream.
    /// </summary>
    internal sealed record UpBitSpotTickerMessage : UpBitSocketMessage
    {
        /// <summary>
        /// Symbol code (e.g. KRW-BTC).
        /// </summary>
        [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
        [DataMember(Name = "cd")]
        public string Symbol { get; set; }

        /// <summary>
        /// Latest trade price.
        /// </summary>
        [DataMember(Name = "tp")]
        public decimal? LastPrice { get; set; }

        /// <summary>
        /// Signed change rate versus previous day close.
        /// </summary>
        [DataMember(Name = "scr")]
        public decimal ChangeRate { get; set; }

        /// <summary>
        /// 24h accumulated trade quote volume.
        /// </summary>
        [DataMember(Name = "atp24h")]
        public decimal Volume24h { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="UpBitSpotTickerMessage"/> record.
        /// </summary>
        public UpBitSpotTickerMessage()
        {
            // Symbol starts empty rather than null, so a message whose payload lacks "cd" still
            // compares by value and hashes without a null symbol. LastPrice is the only nullable
            // number here; the other fields read zero when absent.
            Symbol = string.Empty;
        }
    }
}
