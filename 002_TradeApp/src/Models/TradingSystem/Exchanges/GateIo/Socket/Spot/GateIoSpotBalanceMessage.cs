/*
 * Maps one spot balance entry from the "currency", "total" and "available" fields to Asset, Total
 * and Available. Each field is read through a custom SpanJson converter rather than the default
 * handling.
 */
using JetBrains.Annotations;
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot
{
    sealed record GateIoSpotBalanceMessage
    {
        [CanBeNull, DataMember(Name = "currency"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Asset { get; set; } = string.Empty;

        [JsonCustomSerializer(typeof(SpanDecimalConverter)), DataMember(Name = "total")]
        public decimal Total { get; set; }

        [JsonCustomSerializer(typeof(SpanDecimalConverter)), DataMember(Name = "available")]
        public decimal Available { get; set; }
    }
}
