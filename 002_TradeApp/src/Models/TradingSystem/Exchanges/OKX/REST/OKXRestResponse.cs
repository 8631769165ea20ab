#region Using Directives

using SpanJson;
using Braroro.JSON;

using System.Runtime.Serialization;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// Represents a basic response structure for OKX REST API.
/// </summary>
internal class OKXRestResponse
{
    /// <summary>
    /// Code of error
    /// </summary>
    [DataMember(Name = "code")]
    [JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
    public int ErrorCode { get; set; }

    /// <summary>
    /// Message in case of error
    /// </summary>
    [DataMember(Name = "msg")]
    public string ErrorMessage { get; set; } = null!;
}
