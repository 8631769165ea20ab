/*
 * Wraps a payload with its sender, a chain ID and the local creation time, as one unit handed to
 * bus listeners.
 */
using System;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;

namespace TradeApp.Core.Bus;

internal sealed class BusMessage(IBusSender sender, object value, Guid? id = null)
{
    /// <summary>
    /// Reuses a caller-given id so related messages share a chain; otherwise a new one is
    /// generated.
    /// </summary>
    public Guid ChainID { get; set; } = id ?? GuidUtility.GenerateNotCryptoQualityGuid();

    public DateTime Time { get; set; } = DateTime.Now;

    public IBusSender Sender { get; set; } = sender;

    public object Value { get; set; } = value;

    public override string ToString()
    {
        return $"Sender: {Sender} Time:{Time} ID: {ChainID} Value:{Value}";
    }
}
