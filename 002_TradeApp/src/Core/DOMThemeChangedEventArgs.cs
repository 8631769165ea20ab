namespace TradeApp.Core;

/// <summary>
/// The DOM theme has changed.
/// </summary>
internal sealed class DOMThemeChangedEventArgs : EventArgs
{
}
