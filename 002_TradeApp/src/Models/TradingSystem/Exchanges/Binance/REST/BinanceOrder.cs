/*
 * Record for a Binance REST order reply, built on BinanceBaseOrder. It maps the JSON keys orderId,
 * clientOrderId and origClientOrderId onto properties through DataMember names. It overrides the
 * base's order and client id properties with its own backing fields, and it adds the original
 * client id to the record's generated ToString output.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

#pragma warning disable CA1056
#pragma warning disable CA1819

internal record BinanceOrder : BinanceBaseOrder
{
    private long _orderId;
    private string _ClientOrderId;
    private string _OrigClientOrderID;


    [DataMember(Name = "orderId")]
    public override long OrderID { get => _orderId; set => _orderId = value; }
    [DataMember(Name = "clientOrderId")]
    public override string ClientOrderID { get => _ClientOrderId; set => _ClientOrderId = value; }
    [DataMember(Name = "origClientOrderId")]
    public string OrigClientOrderID { get => _OrigClientOrderID; set => _OrigClientOrderID = value; }


    /// <summary>
    /// Both strings start empty rather than null; OrderID keeps its default of 0.
    /// </summary>
    public BinanceOrder()
    {
        this._ClientOrderId = string.Empty;
        this._OrigClientOrderID = string.Empty;
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // The separator is written only when the base printed something, so the text never starts
        // with a comma.
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("OrigClientOrderID = "); builder.Append((object?)this.OrigClientOrderID);
        return true;
    }
}
