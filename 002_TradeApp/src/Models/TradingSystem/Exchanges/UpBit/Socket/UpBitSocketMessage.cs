/*
 * Base record for UpBit socket messages that maps the short keys "ty" and "st" to an entry type
 * string and a stream type enum.
 */
using System.Runtime.Serialization;

using TradeApp.Models.TradingSystem.Exchanges.UpBit.Enums;


namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket;

internal record UpBitSocketMessage
{
    [DataMember(Name = "ty")]
    public string EntryType { get; set; }

    [DataMember(Name = "st")]
    public UpBitMessageType StreamType { get; set; }


    public UpBitSocketMessage()
    {
        EntryType = string.Empty;
    }
    /// <summary>
    /// Copy constructor used by record with-expressions and derived records; it copies both
    /// properties.
    /// </summary>
    protected UpBitSocketMessage(UpBitSocketMessage original)
    {
        EntryType = original.EntryType;
        StreamType = original.StreamType;
    }
}
