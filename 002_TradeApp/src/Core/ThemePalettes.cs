using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace TradeApp.Core;

/// <summary>
/// The colours of the application themes, in their plainest working form: one dark palette for
/// Obsidian, Graphite, Asphalt and Avalonia's Dark, one light palette for Light. Each theme
/// dictionary holds every colour under its key and a brush of it under key + "_brush", which
/// the views, ColorsUtility (it refuses to start without them) and the DOM and chart themes read.
/// </summary>
internal static class ThemePalettes
{
    private static readonly Dictionary<string, string> Common = new(System.StringComparer.Ordinal)
    {
        ["transparent"] = "#00000000",
        ["primary"] = "#3D7EFF", ["primary_hov"] = "#5A92FF", ["primary_act"] = "#2E66D6",
        ["green"] = "#2EBD85", ["red"] = "#F6465D", ["yellow"] = "#F0B90B",
        ["text_green"] = "#2EBD85", ["text_red"] = "#F6465D", ["green_border"] = "#2EBD85",
        ["text_black"] = "#000000", ["pos_text_black"] = "#000000",
        ["prime_button_bg"] = "#3D7EFF", ["prime_button_hover_bg"] = "#5A92FF",
        ["success_button_bg"] = "#2EBD85", ["success_button_hover_bg"] = "#35D098", ["success_button_pressed_bg"] = "#25A070",
        ["connection_true"] = "#2EBD85", ["connection_progress"] = "#F0B90B", ["connection_false"] = "#F6465D",
        ["notification_info_gradientbase"] = "#3D7EFF", ["notification_warn_gradientbase"] = "#F0B90B",
        ["notification_error_gradientbase"] = "#F6465D", ["notification_success_gradientbase"] = "#2EBD85",
        ["notification_green"] = "#2EBD85", ["order_counter_bg"] = "#3D7EFF",
        ["stable_icon_success"] = "#2EBD85", ["stable_icon_error"] = "#F6465D",
        ["tiker_cell_copy_bg"] = "#553D7EFF", ["ping_good_bg"] = "#2EBD85",
        ["order_green_bg"] = "#2EBD85", ["order_red_bg"] = "#F6465D", ["order_yellow_bg"] = "#F0B90B",
        ["level_signal_default"] = "#F0B90B", ["StopOrderColor"] = "#F0B90B", ["AlertsTabBackground"] = "#F0B90B",
        ["graph_series1"] = "#3D7EFF", ["graph_series2"] = "#F0B90B", ["graph_seriesminus"] = "#F6465D",
        ["vchart_volume_up"] = "#662EBD85", ["vchart_volume_down"] = "#66F6465D",
        ["text_aggregated_long"] = "#2EBD85", ["text_aggregated_short"] = "#F6465D",
        ["stakan_more_orders_long"] = "#2EBD85", ["stakan_more_orders_short"] = "#F6465D",
        ["vchart_long"] = "#2EBD85", ["vchart_short"] = "#F6465D",
        ["vchart_up_fill"] = "#2EBD85", ["vchart_up_border"] = "#2EBD85", ["vchart_up_wick"] = "#2EBD85",
        ["vchart_down_fill"] = "#F6465D", ["vchart_down_border"] = "#F6465D", ["vchart_down_wick"] = "#F6465D",
        ["vchart_longlimitorder"] = "#2EBD85", ["vchart_shortlimitorder"] = "#F6465D",
        ["vchart_tporder"] = "#2EBD85", ["vchart_slorder"] = "#F6465D", ["vchart_stoporder"] = "#F0B90B",
        ["vchart_ruler"] = "#3D7EFF",
        ["BestBidColor"] = "#2EBD85", ["BestAskColor"] = "#F6465D", ["TPOrderColor"] = "#2EBD85", ["SLOrderColor"] = "#F6465D",
        ["LimitOrderColor"] = "#3D7EFF", ["QuotesStopSecondBackColor"] = "#66F0B90B", ["QuotesTPSecondBackColor"] = "#662EBD85",
        ["QuotesSLSecondBackColor"] = "#66F6465D", ["BuyDealsBorderColor"] = "#2EBD85", ["SellDealsBorderColor"] = "#F6465D",
        ["LineDealColor"] = "#80859A", ["VolumeColor"] = "#553D7EFF", ["AsksColor"] = "#66F6465D", ["BidsColor"] = "#662EBD85",
        ["LargeVolume2Color"] = "#F0B90B", ["LargeVolume1Color"] = "#99F0B90B", ["ClustersVolumeColor"] = "#553D7EFF",
        ["ClustersDeltaPositiveColor"] = "#662EBD85", ["ClustersDeltaNegativeColor"] = "#66F6465D", ["ClusterMaximumColor"] = "#F0B90B",
        ["QuotesPositiveChangesColor"] = "#2EBD85", ["QuotesNegativeChangesColor"] = "#F6465D",
        ["NegativePNLBackground"] = "#F6465D", ["PositivePNLBackground"] = "#2EBD85", ["NegativeBalanceBackground"] = "#F6465D",
        ["PositiveBalanceBackground"] = "#2EBD85", ["BuyDealsBackground"] = "#2EBD85", ["SellDealsBackground"] = "#F6465D",
    };

    private static readonly Dictionary<string, string> Dark = new(System.StringComparer.Ordinal)
    {
        ["main_bg"] = "#1E1F24", ["main_header_bg"] = "#16171B", ["popup_bg"] = "#26272D", ["popup_bg_2"] = "#2B2C33",
        ["popup_border"] = "#3A3B42", ["tooltip_bg"] = "#2B2C33", ["dropdown_bg"] = "#26272D", ["dropdown_border"] = "#3A3B42",
        ["divider_border"] = "#33343A", ["separator"] = "#33343A", ["control_bg"] = "#26272D",
        ["input_bg"] = "#26272D", ["input_hover_bg"] = "#30313A", ["input_active_bg"] = "#363742",
        ["tabheader_bg"] = "#16171B", ["tabheader_active_bg"] = "#1E1F24", ["tabheader_hover_bg"] = "#26272D",
        ["secondary_button_bg"] = "#30313A", ["secondary_button_hover_bg"] = "#3A3B45",
        ["inline_notification_bg"] = "#26272D", ["inline_notification_bg_hover"] = "#30313A",
        ["inline_notification_bg_pressed"] = "#363742", ["inline_notification_text"] = "#E6E8EE",
        ["scroll_hover_bg"] = "#3A3B42", ["scroll_pressed_bg"] = "#4A4B55",
        ["text_01"] = "#E6E8EE", ["text_02"] = "#B4B8C4", ["text_03"] = "#80859A",
        ["icon_1"] = "#E6E8EE", ["icon_2"] = "#8A8FA3", ["connection_inactive"] = "#80859A",
        ["alpha_1"] = "#14FFFFFF", ["alpha_2"] = "#1FFFFFFF", ["alpha_3"] = "#29FFFFFF", ["alpha_5"] = "#3DFFFFFF",
        ["price_text"] = "#E6E8EE", ["cross_text"] = "#E6E8EE", ["indicators_text_1"] = "#B4B8C4",
        ["stakan_more_orders_text"] = "#E6E8EE", ["graph_gridlines"] = "#2A2B31", ["graph_grid_cross"] = "#80859A",
        ["vchart_grid"] = "#2A2B31", ["vchart_cross"] = "#80859A", ["vchart_scale"] = "#80859A", ["vchart_ruler_text"] = "#E6E8EE",
        ["DOMBackground"] = "#1E1F24", ["QuotesBidBackground"] = "#1F2E2A", ["QuotesAskBackground"] = "#2E1F24",
        ["QuotesSpreadBackground"] = "#16171B", ["VolumeButtonBackground"] = "#30313A", ["ActiveVolumeButtonBackground"] = "#3D7EFF",
        ["OrderVolumeBackground"] = "#30313A", ["PriceForeground"] = "#E6E8EE", ["VolumeForeground"] = "#B4B8C4",
        ["OrderVolumeForeground"] = "#E6E8EE", ["VolumeButtonForeground"] = "#B4B8C4", ["ActiveVolumeButtonForeground"] = "#FFFFFF",
        ["DealsForeground"] = "#E6E8EE", ["ClusterForeground"] = "#B4B8C4", ["TradeLabelForeground"] = "#E6E8EE",
        ["PNLForeground"] = "#E6E8EE", ["TradeLabelBackground"] = "#30313A", ["QuotesMarkerBackColor"] = "#3A3B42",
        ["RulerForeground"] = "#E6E8EE", ["RulerBackground"] = "#3D7EFF", ["CursorMarker"] = "#33FFFFFF",
        ["GridLinesColor"] = "#2A2B31", ["ClusterAreaBorderColor"] = "#33343A", ["BalanceForeground"] = "#E6E8EE",
    };

    private static readonly Dictionary<string, string> Light = new(System.StringComparer.Ordinal)
    {
        ["main_bg"] = "#FFFFFF", ["main_header_bg"] = "#F2F3F5", ["popup_bg"] = "#FFFFFF", ["popup_bg_2"] = "#F7F8FA",
        ["popup_border"] = "#D5D7DD", ["tooltip_bg"] = "#F7F8FA", ["dropdown_bg"] = "#FFFFFF", ["dropdown_border"] = "#D5D7DD",
        ["divider_border"] = "#E3E5E8", ["separator"] = "#E3E5E8", ["control_bg"] = "#F2F3F5",
        ["input_bg"] = "#F2F3F5", ["input_hover_bg"] = "#E9EBEF", ["input_active_bg"] = "#E1E4EA",
        ["tabheader_bg"] = "#F2F3F5", ["tabheader_active_bg"] = "#FFFFFF", ["tabheader_hover_bg"] = "#E9EBEF",
        ["secondary_button_bg"] = "#E9EBEF", ["secondary_button_hover_bg"] = "#DDE0E6",
        ["inline_notification_bg"] = "#F2F3F5", ["inline_notification_bg_hover"] = "#E9EBEF",
        ["inline_notification_bg_pressed"] = "#E1E4EA", ["inline_notification_text"] = "#1E1F24",
        ["scroll_hover_bg"] = "#D5D7DD", ["scroll_pressed_bg"] = "#C5C8CF",
        ["text_01"] = "#1E1F24", ["text_02"] = "#4A4D57", ["text_03"] = "#80859A",
        ["icon_1"] = "#1E1F24", ["icon_2"] = "#80859A", ["connection_inactive"] = "#A0A4B2",
        ["alpha_1"] = "#0F000000", ["alpha_2"] = "#17000000", ["alpha_3"] = "#21000000", ["alpha_5"] = "#33000000",
        ["price_text"] = "#1E1F24", ["cross_text"] = "#1E1F24", ["indicators_text_1"] = "#4A4D57",
        ["stakan_more_orders_text"] = "#1E1F24", ["graph_gridlines"] = "#E3E5E8", ["graph_grid_cross"] = "#80859A",
        ["vchart_grid"] = "#E3E5E8", ["vchart_cross"] = "#80859A", ["vchart_scale"] = "#80859A", ["vchart_ruler_text"] = "#1E1F24",
        ["DOMBackground"] = "#FFFFFF", ["QuotesBidBackground"] = "#E8F6F0", ["QuotesAskBackground"] = "#FBE9EC",
        ["QuotesSpreadBackground"] = "#F2F3F5", ["VolumeButtonBackground"] = "#E9EBEF", ["ActiveVolumeButtonBackground"] = "#3D7EFF",
        ["OrderVolumeBackground"] = "#E9EBEF", ["PriceForeground"] = "#1E1F24", ["VolumeForeground"] = "#4A4D57",
        ["OrderVolumeForeground"] = "#1E1F24", ["VolumeButtonForeground"] = "#4A4D57", ["ActiveVolumeButtonForeground"] = "#FFFFFF",
        ["DealsForeground"] = "#1E1F24", ["ClusterForeground"] = "#4A4D57", ["TradeLabelForeground"] = "#1E1F24",
        ["PNLForeground"] = "#1E1F24", ["TradeLabelBackground"] = "#E9EBEF", ["QuotesMarkerBackColor"] = "#D5D7DD",
        ["RulerForeground"] = "#FFFFFF", ["RulerBackground"] = "#3D7EFF", ["CursorMarker"] = "#22000000",
        ["GridLinesColor"] = "#E3E5E8", ["ClusterAreaBorderColor"] = "#E3E5E8", ["BalanceForeground"] = "#1E1F24",
    };

    /// <summary>
    /// Adds the theme dictionaries that the markup does not declare.
    /// </summary>
    internal static void Register(IResourceDictionary resources)
    {
        Add(resources, ThemeVariant.Light, Light);
        foreach (var variant in new[] { ThemeVariant.Dark, ThemeVariants.Obsidian, ThemeVariants.Graphite, ThemeVariants.Asphalt })
            Add(resources, variant, Dark);
    }

    private static void Add(IResourceDictionary resources, ThemeVariant variant, Dictionary<string, string> palette)
    {
        if (resources.ThemeDictionaries.ContainsKey(variant))
            return;

        var dictionary = new ResourceDictionary();
        foreach (var source in new[] { Common, palette })
        {
            foreach (var (key, value) in source)
            {
                var color = Color.Parse(value);
                dictionary[key] = color;
                dictionary[key + "_brush"] = new SolidColorBrush(color);
            }
        }
        resources.ThemeDictionaries[variant] = dictionary;
    }
}
