/*
 * Mutable error payload returned by an exchange API, holding a numeric code, a message and an
 * optional label.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem;

internal sealed class DefaultApiException : IExchangeException
{
    public DefaultApiException() { }

    public DefaultApiException(string message, int code)
    {
        Code = code;
        Message = message;
    }


    public int Code { get; set; }

    public string Message { get; set; }

    public string? Label { get; set; }
}
