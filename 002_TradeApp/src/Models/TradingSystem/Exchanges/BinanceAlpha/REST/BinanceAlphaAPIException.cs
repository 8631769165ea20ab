using System.Runtime.Serialization;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;

/// <summary>
/// Error body returned by the REST API, read from the "code" and "msg" keys; Label is excluded from
/// serialization and is set only by the caller.
/// </summary>
internal sealed class BinanceAlphaAPIException : IExchangeException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BinanceAlphaAPIException"/> class.
    /// </summary>
    public BinanceAlphaAPIException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BinanceAlphaAPIException"/> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="code">The API error code.</param>
    public BinanceAlphaAPIException(string message, int code)
    {
        // This constructor sets the code and message only, so Label stays null until a caller
        // assigns it.
        Code = code;
        Message = message;
    }

    /// <summary>
    /// Gets the API error code.
    /// </summary>
    [DataMember(Name = "code")]
    public int Code { get; set; }

    /// <summary>
    /// Gets the API error message.
    /// </summary>
    [DataMember(Name = "msg")]
    public string? Message { get; set; }

    /// <inheritdoc />
    [IgnoreDataMember]
    public string? Label { get; set; }
}
