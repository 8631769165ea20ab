using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

/// <summary>
/// Заявка на спотовом рынке GateIo
/// </summary>
internal record GateIoSpotOrder
{
    #region Properties

    /// <summary>
    /// ID заявки
    /// </summary>
    [DataMember(Name = "id")]
    [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
    public long Id { get; set; }

    /// <summary>
    /// Символ добавленной заявки
    /// </summary>
    [DataMember(Name = "currency_pair")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Дополнительная информация. Также используется как ID стратегии
    /// </summary>
    [DataMember(Name = "text")]
    public string? Text { get; set; }

    /// <summary>
    /// Время создания заявки
    /// </summary>
    [DataMember(Name = "create_time_ms")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Время обновления
    /// </summary>
    [DataMember(Name = "update_time_ms")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    public DateTime? UpdateTime { get; set; }

    /// <summary>
    /// Состояние заявки
    /// </summary>
    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoOrderStatus>))]
    public GateIoOrderStatus Status { get; set; }

    /// <summary>
    /// Тип ордера
    /// </summary>
    [DataMember(Name = "type")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoOrderType>))]
    public GateIoOrderType Type { get; set; }

    /// <summary>
    /// Сторона ордера
    /// </summary>
    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    /// <summary>
    /// Количество заказанного тикера
    /// </summary>
    [DataMember(Name = "amount")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Исполненное количество
    /// </summary>
    [DataMember(Name = "filled_amount")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuantityFilled { get; set; }

    /// <summary>
    /// Цена ордера
    /// </summary>
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Price { get; set; }

    /// <summary>
    /// Время действия
    /// </summary>
    [DataMember(Name = "time_in_force")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<GateIoTimeInForce?>))]
    public GateIoTimeInForce? TimeInForce { get; set; }

    #endregion

    #region Constructor\Destructor

    /// <summary>
    /// copy ctor
    /// </summary>
    protected GateIoSpotOrder(GateIoSpotOrder original)
    {
        // This copy constructor serves record with-expressions and the derived
        // GateIoSpotOrderResult. Every property has to be listed here; one added to the record but
        // left out of this list would silently fall back to its default in each copy.
        Id = original.Id;
        // Symbol is copied by reference, which costs nothing because strings are immutable.
        Symbol = original.Symbol;
        Text = original.Text;
        CreateTime = original.CreateTime;
        UpdateTime = original.UpdateTime;
        Status = original.Status;
        Type = original.Type;
        Side = original.Side;
        Quantity = original.Quantity;
        QuantityFilled = original.QuantityFilled;
        // Price stays nullable in the copy, so an order that had no price keeps null instead of
        // turning into zero.
        Price = original.Price;
        // TimeInForce is also nullable and passes through unchanged, so an order without it stays
        // without it after copying.
        TimeInForce = original.TimeInForce;
    }

    /// <summary>
    /// public ctor
    /// </summary>
    public GateIoSpotOrder()
    {
        // Symbol is declared as non-nullable, so the parameterless constructor sets it to an empty
        // string. That way an order created before deserialization, or from a response with no
        // currency_pair field, never carries a null symbol.
        Symbol = string.Empty;
    }

    #endregion
}
