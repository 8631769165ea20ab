/*
 * Holds a socket reply's numeric code and message text. Message starts empty, so it is non-null
 * when the reply has no msg field.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket;

internal sealed class MexcSocketResponse
{
    private int code;
    private string message;

    public MexcSocketResponse()
    {
        message = string.Empty;
    }

    [DataMember(Name = "code")]
    public int Code
    {
        get => code;
        set => code = value;
    }

    [DataMember(Name = "msg")]
    public string Message
    {
        get => message;
        set => message = value;
    }
}
