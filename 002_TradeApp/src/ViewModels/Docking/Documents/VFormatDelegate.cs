/*
 * Turns a decimal value into display text.
 */
namespace TradeApp.ViewModels.Docking.Documents {
    internal delegate string FormatDelegate(decimal value);
}
