/*
 * Defines the envelope around Bybit REST replies (return code, message, extension info and result)
 * and a paged list shape for results scoped to a category. Paired properties share one backing
 * value, so snake_case and camelCase keys for the same field deserialize into one place.
 * BybitRestResponse<TResult> fixes the extension type to object.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Interfaces;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

internal class BybitRestResponse<TResult, TExtResult> : IBybitBaseRestResponse
{
    [DataMember(Name = "ret_code")]
    public int ReturnCode
    {
        get; set;
    }
    
    /// <summary>
    /// Alias of ReturnCode, so a retCode key and a ret_code key both land in the same value.
    /// </summary>
    [DataMember(Name = "retCode")]
    public int ReturnCodeInternal
    {
        get => ReturnCode;
        set => ReturnCode = value;
    }
    
    [DataMember(Name = "ret_msg")]
    public string ReturnMessage
    {
        get; set;
    } = string.Empty;

    [DataMember(Name = "retMsg")]
    public string ReturnMessageInternal
    {
        get => ReturnMessage;
        set => ReturnMessage = value;
    }
    
    [DataMember(Name = "ext_info")]
    public TExtResult ExtInfo
    {
        get; set; 
    } = default!;
    
    [DataMember(Name = "result")]
    public TResult Result
    {
        get; set; 
    } = default!;
}

internal class BybitRestResponseByCategory
{
    [DataMember(Name = "category"), JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<BybitCategory?>))]
    public BybitCategory? Category
    {
        get; set;
    }
    
    [DataMember(Name = "nextPageCursor")]
    public string? NextPageCursor
    {
        get; set;
    }
}

internal sealed class BybitRestMaxtrixResponse<T> : BybitRestResponseByCategory
{
    [DataMember(Name = "list")]
    public T[] List
    {
        get; set;
    } = [];

    /// <summary>
    /// Alias of List, so payloads that name the array rows instead of list still fill List. When
    /// neither key is present, List keeps its empty-array default rather than null.
    /// </summary>
    [DataMember(Name = "rows")]
    internal T[] Rows
    {
        get => List;
        set => List = value;
    }
}

/// <summary>
/// Result is generic for better processing
/// </summary>
internal sealed class BybitRestResponse<TResult> : BybitRestResponse<TResult, object>
{}
