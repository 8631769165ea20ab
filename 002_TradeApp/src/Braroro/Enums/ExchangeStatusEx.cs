/*
 * Maps an exchange status to a brush caption string; only Connected and InProgress get their own
 * captions.
 */
namespace Braroro.Enums {
    internal static class ExchangeStatusEx {
        internal static string GetBrushCaption(this ExchangeStatus status) {
            return status switch {
                ExchangeStatus.Connected => "connection_true_brush",
                ExchangeStatus.InProgress => "connection_progress_brush",
                _ => "connection_false_brush"
            };
        }
    }
}
