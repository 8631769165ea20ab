/*
 * Defines three custom theme variants. Each one inherits from Dark, so any resource it lacks falls
 * back to the Dark theme.
 */
using Avalonia;
using Avalonia.Styling;

namespace TradeApp.Core;

public static class ThemeVariants
{
    public static readonly ThemeVariant Obsidian = new(nameof(Obsidian), ThemeVariant.Dark);
    public static readonly ThemeVariant Graphite = new(nameof(Graphite), ThemeVariant.Dark);
    public static readonly ThemeVariant Asphalt = new(nameof(Asphalt), ThemeVariant.Dark);
}
