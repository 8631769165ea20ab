/*
 * Holds an error code and message from exchange REST responses as an IExchangeException, plus a
 * Label that serialization skips and that neither constructor sets.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using TradeApp.TradingSystem.Interfaces;

[SuppressMessage( "ReSharper", "ClassCanBeSealed.Local" )]
internal sealed record BybitAPIException : IExchangeException
{
    public BybitAPIException() { }

    public BybitAPIException( string message, int code )
    {
        this.Code    = code;
        this.Message = message;
    }

    [DataMember( Name = "code" )]
    public int Code { get; set; }
    
    [DataMember( Name = "msg" )]
    public string Message { get; set; } = null!;

    /// <summary>
    /// Stays null until some caller assigns it, even though the type is non-nullable.
    /// </summary>
    [IgnoreDataMember]
    public string Label { get; set; } = null!;
}
