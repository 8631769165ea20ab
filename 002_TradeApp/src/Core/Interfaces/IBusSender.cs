namespace TradeApp.Core.Interfaces
{
    /// <summary>
    /// Marks an object that sends on the event bus; listeners choose by it in IsSenderReceiving.
    /// </summary>
    internal interface IBusSender
    {
    }
}
