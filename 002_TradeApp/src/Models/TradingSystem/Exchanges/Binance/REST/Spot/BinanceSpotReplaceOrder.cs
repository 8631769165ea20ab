/*
 * Models the response to a cancel-and-replace request. Two outcome enums are read from strings,
 * and there is an optional payload for the cancel and the new order. Each payload extends
 * BinanceOrder with nullable message and code fields, which stay null when the JSON has no such
 * members.
 */
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

/// <summary>
/// Ответ на замену ордера: результаты отмены прежнего и размещения нового ордера.
/// </summary>
internal sealed record BinanceSpotReplaceOrderResult
{
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceOrderOperationResult>))]
    [DataMember(Name = "cancelResult")]
    public BinanceOrderOperationResult CancelResult { get; set; }

    [DataMember(Name = "newOrderResult")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceOrderOperationResult>))]
    public BinanceOrderOperationResult NewOrderResult { get; set; }

    /// <summary>
    /// Both payloads are nullable, so a leg with no object in the response leaves its property
    /// null.
    /// </summary>
    [DataMember(Name = "cancelResponse")]
    public BinanceSpotReplaceOrder? CancelResponse { get; set; }
    
    [DataMember(Name = "newOrderResponse")]
    public BinanceSpotReplaceOrder? NewOrderResponse { get; set; }

    public BinanceSpotReplaceOrderResult() { }

    /// <summary>
    /// Copies references to the nested responses, so a cloned result shares the same payload
    /// objects as the original.
    /// </summary>
    private BinanceSpotReplaceOrderResult(BinanceSpotReplaceOrderResult original)
    {
        CancelResult = original.CancelResult;
        NewOrderResult = original.NewOrderResult;
        CancelResponse = original.CancelResponse;
        NewOrderResponse = original.NewOrderResponse;
    }
}

internal sealed record BinanceSpotReplaceOrder : BinanceOrder
{
    [DataMember(Name = "msg")]
    public string? Message { get; set; }

    [DataMember(Name = "code")]
    public int? Code { get; set; }
    
    public BinanceSpotReplaceOrder() { }

    /// <summary>
    /// The base copy constructor copies the inherited order fields, and this constructor adds only
    /// the two fields declared here.
    /// </summary>
    private BinanceSpotReplaceOrder(BinanceSpotReplaceOrder original) : base(original)
    {
        Message = original.Message;
        Code = original.Code;
    }
}
