using JetBrains.Annotations;
using System.Runtime.Serialization;
using SpanJson;
using SpanJson.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot
{
    /// <summary>
    /// Balance of one coin; total held is AvailableBalance plus FrozenBalance, e.g. 1.5 available
    /// and 0.5 frozen gives 2.
    /// </summary>
    [PublicAPI]
    [DataContract]
    internal sealed record BitgetSpotAccount
    {
        /// <summary>
        /// Gets the asset (e.g. BTC or ETH)
        /// </summary>
        [DataMember(Name = "coin")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Asset { get; set; } = string.Empty;

        /// <summary>
        /// Gets the free (available) balance
        /// </summary>
        [DataMember(Name = "available")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal AvailableBalance { get; set; }

        /// <summary>
        /// Gets the locked balance
        /// </summary>
        [DataMember(Name = "frozen")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal FrozenBalance { get; set; }
    }
}
