using Avalonia;
using Avalonia.Media;

namespace TradeApp.Core;

/// <summary>
/// Puts the icon geometries that the views name by key (Path.Data="{StaticResource close-small}")
/// and that PathsProvider reads into the application's resources. The icon art is not in this
/// source: every key the resources do not hold yet gets a blank geometry, a placeholder.
/// </summary>
internal static class StylesHelper
{
    private static readonly string[] IconKeys =
    [
        "close-small", "close", "check", "info-circle", "question-circle", "chevron-right", "chevron-up",
        "chevron-down", "dropdown-up", "dropdown-down", "triangle-up", "triangle-down", "triangle-warning",
        "delete", "star", "star-filed", "share", "settings", "pencil", "undo", "list", "table", "team",
        "smartphone", "notification", "notification-baloon", "level-bell", "locked-volume", "externalLink",
        "chart-line", "groupIcon", "DOM", "IconViewPath", "IconViewOffPath", "IconShuffleKeysPath",
        "spot-icon", "futures-icon", "unified-icon", "window-minimize", "window-maximize",
        "exclamation-triangle", "times-circle", "check-circle"
    ];

    /// <summary>
    /// Runs once an application exists; a key the resources already hold keeps its geometry.
    /// </summary>
    internal static void InitializeIconResources()
    {
        if (Application.Current?.Resources is not { } resources) return;
        foreach (var key in IconKeys)
            if (!resources.ContainsKey(key))
                resources[key] = new StreamGeometry();
    }
}
