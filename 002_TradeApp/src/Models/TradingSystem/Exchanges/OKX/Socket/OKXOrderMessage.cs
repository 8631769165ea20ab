/*
 * Socket order update made of the REST order fields plus the fill fee and the asset it is charged
 * in, read under fillFee and fillFeeCcy.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXOrderMessage : OKXOrder
{
    public OKXOrderMessage()
    {
        FillFeeAsset = string.Empty;
    }

    [DataMember(Name = "fillFee")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal FillFee { get; set; }

    [DataMember(Name = "fillFeeCcy")]
    public string FillFeeAsset { get; set; }
}
