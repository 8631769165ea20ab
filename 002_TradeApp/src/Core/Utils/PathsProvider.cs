/*
 * Caches icon resources from the application resources under fixed keys, resolved for the
 * configured theme, and exposes the close icon geometry on its own. Init only schedules the lookup
 * for the window's next animation frame. GetPath therefore returns null until that frame has run,
 * and nothing is cached at all when the window is null.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TradeApp.Core.Configuration;

namespace TradeApp.Core.Utils;

internal static class PathsProvider
{
    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, object?> _dict = new(StringComparer.Ordinal);
    
    public static StreamGeometry? CloseGeometry { get; private set; }
    
    public static void Init(Window? topLevel)
    {
        topLevel?.RequestAnimationFrame(time =>
        {
            var resourceDictionary = Application.Current!.Resources;
            var theme = ConfigManager.GetAvaloniaTheme(ProgramCore.ConfigManager.General.Theme.Value);
            
            // Each key is added whether or not the lookup found a resource. Dictionary.Add throws
            // on a repeated key, so this callback cannot run a second time without an exception.
            resourceDictionary.TryGetResource("check", theme, out var path1);
            _dict.Add(key: "check", path1);
            resourceDictionary.TryGetResource("spot-icon", theme, out var path2);
            _dict.Add(key: "spot-icon", path2);
            resourceDictionary.TryGetResource("futures-icon", theme, out var path3);
            _dict.Add(key: "futures-icon", path3);
            resourceDictionary.TryGetResource("unified-icon", theme, out var path4);
            _dict.Add(key: "unified-icon", path4);
            resourceDictionary.TryGetResource("window-minimize", theme, out var path5);
            _dict.Add(key: "window-minimize", path5);
            resourceDictionary.TryGetResource("window-maximize", theme, out var path6);
            _dict.Add(key: "window-maximize", path6);
            resourceDictionary.TryGetResource("info-circle", theme, out var path7);
            _dict.Add(key: "info-circle", path7);
            resourceDictionary.TryGetResource("exclamation-triangle", theme, out var path8);
            _dict.Add(key: "exclamation-triangle", path8);
            resourceDictionary.TryGetResource("times-circle", theme, out var path9);
            _dict.Add(key: "times-circle", path9);
            resourceDictionary.TryGetResource("check-circle", theme, out var path10);
            _dict.Add(key: "check-circle", path10);
            resourceDictionary.TryGetResource("notification", theme, out var path11);
            _dict.Add(key: "notification", path11);
            
            resourceDictionary.TryGetResource("close", theme, out var close);
            // A close resource that is not a StreamGeometry leaves CloseGeometry null.
            CloseGeometry = close as StreamGeometry;
            if (CloseGeometry is not null)
            {
                // The geometry context sets a non-zero fill rule and is disposed at the end of
                // this block.
                using var ctx = CloseGeometry.Open();
                ctx.SetFillRule(FillRule.NonZero);
            }
        });
    }

    internal static object? GetPath(string key)
    {
        // Null, empty and unknown keys return null.
        if (string.IsNullOrEmpty(key)) return null;
        
        return !_dict.TryGetValue(key, out var val) ? null : val;
    }
}
