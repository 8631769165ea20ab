/*
 * Builds a list of solid color brushes whose colors follow application resources looked up by key.
 * CreateThemeBrushes walks the key array in order and makes one brush per entry through
 * CreateDynamicColorBrush, so each brush's index in the list equals its key's index in the array.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TradeApp;

    public partial class App : Application
    {
        /// <summary>
        /// Repeated keys such as "alpha_1" each yield their own brush, so all 27 entries map to
        /// list positions.
        /// </summary>
        private static readonly string[] ThemeBrushColorKeys =
        {
            "inline_notification_bg",
            "inline_notification_bg_hover",
            "inline_notification_bg_pressed",
            "inline_notification_text",
            "alpha_1",
            "alpha_3",
            "alpha_5",
            "red",
            "yellow_2",
            "main_bg",
            "main_header_bg",
            "text_01",
            "text_02",
            "text_03",
            "text_white",
            "text_black",
            "text_green",
            "text_red",
            "divider_border",
            "tabheader_bg",
            "tabheader_active_bg",
            "alpha_1",
            "tabheader_notification_bg",
            "primary",
            "primary_hov",
            "primary_act",
            "alpha_1",
        };

        private IReadOnlyList<SolidColorBrush> CreateThemeBrushes()
        {
            var brushes = new List<SolidColorBrush>(ThemeBrushColorKeys.Length);
            foreach (var colorKey in ThemeBrushColorKeys)
            {
                brushes.Add(CreateDynamicColorBrush(colorKey));
            }
            return brushes;
        }

        private SolidColorBrush CreateDynamicColorBrush(string colorKey)
        {
            var brush = new SolidColorBrush();
            // Binding to the resource observable updates the brush's Color whenever that resource
            // changes, with no need to rebuild the list.
            brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
            return brush;
        }
    }
