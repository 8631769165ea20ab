/*
 * Models the KuCoin REST envelope: the base class reads the status code and message, and the
 * generic subclass adds the payload under "data". The code arrives as a JSON string and a custom
 * converter turns it into an int, so IsSuccessfully compares it to the number 200000.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal class KucoinRestResponse
{
    [DataMember(Name = "code")]
    [JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
    public int Code { get; set; }

    [DataMember(Name = "msg")]
    public string? Message { get; set; }

    /// <summary>
    /// KuCoin answers "200000" on success.
    /// </summary>
    [IgnoreDataMember]
    public bool IsSuccessfully => Code == 200000;
}

[DataContract]
internal sealed class KucoinRestResponse<T> : KucoinRestResponse
{
    [DataMember(Name = "data")]
    public T? Data { get; set; }
}
