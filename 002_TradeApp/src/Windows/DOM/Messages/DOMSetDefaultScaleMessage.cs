/*
 * An empty readonly struct message whose type alone is the signal, carrying no data.
 */
namespace TradeApp.Windows.DOM.Messages;

internal readonly struct DOMSetDefaultScaleMessage;
