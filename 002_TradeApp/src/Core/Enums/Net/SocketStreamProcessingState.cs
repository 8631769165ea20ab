/*
 * Processing state of a socket stream, from idle through closing and reconnecting.
 */
namespace TradeApp.Core.Enums.Net
{
    internal enum SocketStreamProcessingState
    {
        Idle,
        Processing,
        WaitingForClose,
        Reconnecting
    }
}
