/*
 * Maps a connection status to a brush caption string; the three transitional states share one
 * caption, and any unlisted status falls back to the false caption.
 */
namespace Braroro.Enums {
    internal static class ConnectionStatusEx {
        internal static string GetBrushCaption(this ConnectionStatus status) {
            return status switch {
                ConnectionStatus.Connected => "connection_true_brush",
                ConnectionStatus.Connecting or ConnectionStatus.Disconnecting or
                    ConnectionStatus.Reconnecting => "connection_progress_brush",
                ConnectionStatus.Disabled => "connection_inactive_brush",
                _ => "connection_false_brush"
            };
        }
    }
}
