#nullable enable


using JetBrains.Annotations;

using SpanJson;
using SpanJson.Serialization;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST
{
    /// <summary>
    /// Response for a newly created Bitget order (contains only order identifiers).
    /// </summary>
    [PublicAPI]
    [DataContract]
    internal sealed record BitgetOrderResponse
    {
        /// <summary>
        /// Server-generated order identifier.
        /// </summary>
        [DataMember(Name = "orderId")]
        public string OrderId { get; set; } = string.Empty;

        /// <summary>
        /// Client-generated order identifier passed in the request.
        /// </summary>
        [DataMember(Name = "clientOid")]
        public string ClientOrderId { get; set; } = string.Empty;

        /// <summary>
        /// Error description when the order creation failed.
        /// </summary>
        [DataMember(Name = "errorMsg")]
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
