/*
 * Whether an app update is absent, runs at startup or runs during work.
 */
namespace TradeApp.Core.Enums
{
    internal enum AppUpdatingState
    {
        None,
        OnStartup,
        OnWork
    }
}
