using System.Runtime.Serialization;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;

/// <summary>
/// Gate.io API Exception model
/// </summary>
internal sealed class GateIoApiException 
    : IExchangeException
{
    /// <summary>
    /// Gets or sets the error code
    /// </summary>
    [IgnoreDataMember]
    public int Code { get; set; } = -1;

    /// <summary>
    /// Gets or sets the error message
    /// </summary>
    [DataMember(Name = "message")]
    public string Message { get; set; } = null!;

    /// <summary>
    /// Gets or sets the API label
    /// </summary>
    [DataMember(Name = "label")]
    public string? Label { get; set; }

    /// <summary>
    /// Initializes new instance of <see cref="GateIoApiException"/>
    /// </summary>
    public GateIoApiException()
    {
    }

    /// <summary>
    /// Initializes new instance of <see cref="GateIoApiException"/>
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="code">Error code</param>
    public GateIoApiException(string message, int code)
    {
        // Code is ignored by serialization, so it is set only here; deserialized instances keep
        // -1.
        Code = code;
        Message = message;
        Label = null;
    }

    /// <summary>
    /// Initializes new instance of <see cref="GateIoApiException"/>
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="label">API label</param>
    public GateIoApiException(string message, string label)
    {
        // -1 marks an error that came with a label rather than a numeric code, matching the
        // property default.
        Code = -1;
        Message = message;
        Label = label;
    }
}
