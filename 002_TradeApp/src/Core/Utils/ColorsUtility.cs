/*
 * Holds the program's colour palette, loaded from the theme resources, plus helpers that convert
 * and blend colours. On first use the static constructor runs Init. Init rebuilds the theme brush
 * and colour dictionaries for the configured theme, sets the value brushes, and then builds the
 * preset palette, which reads theme colours. A language change rebuilds only the preset palette,
 * not the theme dictionaries. The remaining methods are stateless conversions, apart from a
 * contrast cache that stays in place across re-initialisation.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Collections;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using SkiaSharp;
using TradeApp.Core.Configuration;
using Color = Avalonia.Media.Color;
using TradeApp.Models;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Utils;

/// <summary>
/// Цветовая схема программы. Синхронизируется с ресурсом темы
/// </summary>
internal static class ColorsUtility
{
    /// <summary>
    /// Keys into DefaultColors; each constant's value equals its own name.
    /// </summary>
    internal const string TealColor = nameof(TealColor);
    internal const string GreenColor = nameof(GreenColor);
    internal const string OrangeColor = nameof(OrangeColor);
    internal const string RedColor = nameof(RedColor);
    internal const string MagentaColor = nameof(MagentaColor);
    internal const string PurpleColor = nameof(PurpleColor);
    /// <summary>
    /// Held while the theme dictionaries are filled and while the preset palette is rebuilt;
    /// GetBrush and GetColor read without it.
    /// </summary>
    private static readonly Lock _lockDicts = new();
    /// <summary>
    /// Remembers results of GetContrastColor keyed by the combined hash of both colours; Init does
    /// not clear it.
    /// </summary>
    private static ConcurrentDictionary<int, Color> _contrastColors = [];
    /// <summary>
    /// Both theme dictionaries are replaced with new ordinal-keyed instances on every Init call.
    /// </summary>
    private static Dictionary<string, SolidColorBrush> _themeBrushes = [];
    private static Dictionary<string, Color> _themeColors = [];
    private static Dictionary<string, DefaultColor> _defaultColors = [];
    /// <summary>
    /// These two list instances are never replaced, only refilled, so anything holding a reference
    /// sees each rebuild.
    /// </summary>
    private static readonly AvaloniaList<DefaultColor> _defaultColorsList = new(10);
    private static readonly AvaloniaList<DefaultColor> _favoriteGroupColorList = new(4);
    /// <summary>
    /// Assigned by Init from the theme brushes text_green_brush, text_red_brush and text_01_brush.
    /// </summary>
    private static SolidColorBrush _brushPositiveValue;
    private static SolidColorBrush _brushNegativeValue;
    private static SolidColorBrush _brushZeroValue;
    /// <summary>
    /// Словарь предустановленных цветов
    /// </summary>
    public static Dictionary<string, DefaultColor> DefaultColors
    {
        // Rebuilds the palette if the field is null; the private setter is used only by
        // _SetDefaultColors.
        get
        {
            if (_defaultColors == null)
                _SetDefaultColors();
            return _defaultColors;
        }
        private set { _defaultColors = value; }
    } // DefaultColors

    /// <summary>
    /// Список предустановленных цветов для выбора пользователем
    /// </summary>
    public static AvaloniaList<DefaultColor> DefaultColorsList => _defaultColorsList;

    /// <summary>
    /// Список цветов для выбора цвета группы избранных инструментов
    /// </summary>
    public static AvaloniaList<DefaultColor> FavoriteGroupColorList => _favoriteGroupColorList;

    /// <summary>
    /// Кисть, соответствующая положительным значениям
    /// </summary>
    internal static SolidColorBrush PositiveValueBrush { get => _brushPositiveValue; private set => _brushPositiveValue = value; }
    /// <summary>
    /// Кисть, соответствующая отрицательным значениям
    /// </summary>
    internal static SolidColorBrush NegativeValueBrush { get => _brushNegativeValue; private set => _brushNegativeValue = value; }
    /// <summary>
    /// Кисть, соответствующая нулевым значениям
    /// </summary>
    internal static SolidColorBrush ZeroValueBrush { get => _brushZeroValue; private set => _brushZeroValue = value; }

    /// <summary>
    /// Runs once on first access to the type; an exception thrown from Init here surfaces as a
    /// TypeInitializationException.
    /// </summary>
    static ColorsUtility()
    {
        Init();
        ProgramCore.Localizer.OnLanguageChanged += LocalizerLanguageChanged;
    } // ColorsUtility

    /// <summary>
    /// Tells nullable analysis that both theme dictionaries are non-null after Init returns.
    /// </summary>
    [MemberNotNull(nameof(_themeColors))]
    [MemberNotNull(nameof(_themeBrushes))]
    internal static void Init()
    {
        _themeBrushes = new Dictionary<string, SolidColorBrush>(StringComparer.Ordinal);
        _themeColors = new Dictionary<string, Color>(StringComparer.Ordinal);
        // Uses the configured theme and falls back to Obsidian when none is set.
        var resources = ThemesManager.GetResources(ProgramCore.ConfigManager.General.Theme ?? ThemeType.Obsidian);
        // Colours must be loaded before _SetDefaultColors, because the favourite-group list reads
        // transparent, primary, green and yellow through GetColor.
        _LoadColorsBrushesFromResources(resources);
        _LoadColorsFromResources(resources);
        // If any of these keys were missing, GetBrush would log it and return a grey brush.
        PositiveValueBrush = GetBrush("text_green_brush");
        NegativeValueBrush = GetBrush("text_red_brush");
        ZeroValueBrush = GetBrush("text_01_brush");
        _SetDefaultColors();
    } // Init

    /// <summary>
    /// Returns the shared brush stored for the key. A missing key is logged, and each such call
    /// gets a new grey brush.
    /// </summary>
    internal static SolidColorBrush GetBrush(string keyword)
    {
        if (!_themeBrushes.TryGetValue(keyword, out var resource))
        {
            ProgramCore.LogManager.Logging(AppNotification.BrushMissing, keyword);
            return new SolidColorBrush(Colors.Gray); //Return some default brush if can't find hex value in our resources
        }
        return resource;
    } // GetBrush

    /// <summary>
    /// Same lookup for theme colours. A missing key is logged and grey is returned, so callers
    /// never receive an exception.
    /// </summary>
    internal static Color GetColor(string keyword)
    {
        if (!_themeColors.TryGetValue(keyword, out var resource))
        {
            ProgramCore.LogManager.Logging(AppNotification.ColorMissing, keyword);
            return Colors.Gray; //Return some default color if can't find hex value in our resources
        }
        return resource;
    } // GetColor

    /// <summary>
    /// Compares the sum of squared channels, ignoring alpha, against 90000 out of a maximum of
    /// 195075. For example, a grey with all channels 173 gives 89787 and counts as dark, while 174
    /// gives 90828 and does not.
    /// </summary>
    internal static bool IsDark(Color color)
    {
        return color.R * color.R + color.B * color.B + color.G * color.G < 90000;
    } // IsDark

    /// <summary>
    /// Keeps the foreground if it already differs in darkness from the background. Otherwise it
    /// inverts the foreground's RGB and keeps its alpha. For example, white on white becomes black.
    /// </summary>
    internal static Color GetContrastColor(Color foreColor, Color backColor)
    {
        int colorPairHash = HashCode.Combine(foreColor.GetHashCode(), backColor.GetHashCode());
        _contrastColors ??= [];
        // A cached pair returns immediately without recomputing.
        if (_contrastColors.TryGetValue(colorPairHash, out Color contrastColor))
            return contrastColor;

        if (IsDark(backColor) != IsDark(foreColor))
            _contrastColors.TryAdd(colorPairHash, foreColor);
        else
            _contrastColors.TryAdd(colorPairHash, Color.FromArgb(foreColor.A, (byte)(255 - foreColor.R), (byte)(255 - foreColor.G), (byte)(255 - foreColor.B)));

        // Reads back through the indexer, so if another thread added the pair first, its value is
        // returned.
        return _contrastColors[colorPairHash];
    } // GetContrastColor

    /// <summary>
    /// Opaque colours give #RRGGBB. Translucent ones give CSS rgba with alpha as a fraction of up
    /// to three decimals: A=128 gives 128/255, printed as 0.502.
    /// </summary>
    internal static string ToWebHEX(this Color color)
    {
        if (color.A < 255)
            return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3:0.###})", color.R, color.G, color.B, color.A / 255d);
        return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
    } // ToWebHEX

    /// <summary>
    /// Alpha comes first, giving #AARRGGBB.
    /// </summary>
    internal static string ToHEX(this Color color)
    {
        return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
    } // ToHEX

    /// <summary>
    /// Same #AARRGGBB layout for SkiaSharp colours.
    /// </summary>
    internal static string ToHEX(this SKColor color)
    {
        return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", color.Alpha, color.Red, color.Green, color.Blue);
    } // ToHEX

    /// <summary>
    /// Возвращает цвет из предустановленного, если равно, либо цвет парсинга строки. Если ошибка - возвращает defaultColor
    /// </summary>
    /// <param name="value"></param>
    /// <param name="defaultColor"></param>
    /// <returns></returns>
    internal static Color ConvertStringToColor(string value, Color defaultColor)
    {
        // Exact, case-sensitive string cases map to the current preset palette, and two of them
        // map to OrangeColor. Any other text is parsed by Color.TryParse, and a failed parse
        // yields defaultColor.
        if (value is null) return defaultColor;
        Color newColor;
        switch (value)
        {
            case "#ff0bd18a":
                newColor = DefaultColors[GreenColor].Color;
                break;
            case "#ffeee500":
                newColor = DefaultColors[OrangeColor].Color;
                break;
            case "#fffc6161":
                newColor = DefaultColors[RedColor].Color;
                break;
            case "#ffec4dbc":
                newColor = DefaultColors[MagentaColor].Color;
                break;
            case "#fffd9214":
                newColor = DefaultColors[OrangeColor].Color;
                break;
            case "#ff873efe":
                newColor = DefaultColors[PurpleColor].Color;
                break;
            case "#ff00d0de":
                newColor = DefaultColors[TealColor].Color;
                break;
            default:
                newColor = Color.TryParse(value, out var parsedColor) ? parsedColor : defaultColor;
                break;
        }
        return newColor;
    } // ConvertStringToColor

    /// <summary>
    /// Преобразует цвет в прозрачный brush с указанной непрозрачностью
    /// </summary>
    /// <param name="baseBrush"></param>
    /// <param name="alpha"></param>
    /// <returns></returns>
    internal static IImmutableBrush CreateTransparentBrush(IBrush baseBrush, double alpha)
    {
        // Only solid brushes keep their colour. Gradients, other brushes and null give an
        // immutable transparent brush.
        if (baseBrush is ISolidColorBrush solidBrush)
            return CreateTransparentBrush(solidBrush.Color, alpha);
        return Brushes.Transparent.ToImmutable();
    } // CreateTransparentBrush

    /// <summary>
    /// Alpha is a 0..1 fraction that replaces the colour's own alpha. It is truncated, so 0.5 gives
    /// 127.
    /// </summary>
    internal static IImmutableBrush CreateTransparentBrush(Color color, double alpha)
    {
        return new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), color.R, color.G, color.B)).ToImmutable();
    } // CreateTransparentBrush

    /// <summary>
    /// The SKColor constructor takes alpha last and Avalonia's Color takes it first, so the two
    /// conversions round-trip.
    /// </summary>
    internal static SKColor ToSKColor(this Color color)
    {
        return new SKColor(color.R, color.G, color.B, color.A);
    } // ToSKColor

    internal static Color ToColor(this SKColor color)
    {
        return new Color(color.Alpha, color.Red, color.Green, color.Blue);
    } // ToColor

    /// <summary>
    /// Linear interpolation for each channel including alpha, with the result truncated. From 0 to
    /// 255 at t=0.5, 127.5 becomes 127.
    /// </summary>
    internal static SKColor LerpColor(SKColor from, SKColor to, float t)
    {
        byte r = (byte)(from.Red + (to.Red - from.Red) * t);
        byte g = (byte)(from.Green + (to.Green - from.Green) * t);
        byte b = (byte)(from.Blue + (to.Blue - from.Blue) * t);
        byte a = (byte)(from.Alpha + (to.Alpha - from.Alpha) * t);
        return new SKColor(r, g, b, a);
    } // LerpColor

    /// <summary>
    /// A transparent brush is added directly rather than taken from resources. Each listed key must
    /// exist as a SolidColorBrush, or Init throws.
    /// </summary>
    private static void _LoadColorsBrushesFromResources(IThemeVariantProvider resources)
    {
        using var lockScope = _lockDicts.EnterScope();
        _themeBrushes.TryAdd("transparent", new SolidColorBrush(Colors.Transparent));
        _LoadBrushFromResources(resources, "notification_info_gradientbase_brush");
        _LoadBrushFromResources(resources, "notification_warn_gradientbase_brush");
        _LoadBrushFromResources(resources, "notification_error_gradientbase_brush");
        _LoadBrushFromResources(resources, "notification_success_gradientbase_brush");
        _LoadBrushFromResources(resources, "order_counter_bg_brush");
        _LoadBrushFromResources(resources, "notification_green_brush");
        _LoadBrushFromResources(resources, "text_green_brush");
        _LoadBrushFromResources(resources, "text_red_brush");
        _LoadBrushFromResources(resources, "stable_icon_success_brush");
        _LoadBrushFromResources(resources, "stable_icon_error_brush");
        _LoadBrushFromResources(resources, "main_bg_brush");
        _LoadBrushFromResources(resources, "input_bg_brush");
        _LoadBrushFromResources(resources, "input_hover_bg_brush");
        _LoadBrushFromResources(resources, "alpha_1_brush");
        _LoadBrushFromResources(resources, "alpha_3_brush");
        _LoadBrushFromResources(resources, "red_brush");
        _LoadBrushFromResources(resources, "text_01_brush");
        _LoadBrushFromResources(resources, "text_02_brush");
        _LoadBrushFromResources(resources, "text_03_brush");
        _LoadBrushFromResources(resources, "text_black_brush");
        _LoadBrushFromResources(resources, "prime_button_bg_brush");
        _LoadBrushFromResources(resources, "prime_button_hover_bg_brush");
        _LoadBrushFromResources(resources, "secondary_button_bg_brush");
        _LoadBrushFromResources(resources, "secondary_button_hover_bg_brush");
        _LoadBrushFromResources(resources, "icon_1_brush");
        _LoadBrushFromResources(resources, "icon_2_brush");
        _LoadBrushFromResources(resources, "connection_true_brush");
        _LoadBrushFromResources(resources, "connection_progress_brush");
        _LoadBrushFromResources(resources, "connection_inactive_brush");
        _LoadBrushFromResources(resources, "connection_false_brush");
        _LoadBrushFromResources(resources, "tiker_cell_copy_bg_brush");
        _LoadBrushFromResources(resources, "tabheader_hover_bg_brush");
    } // _LoadColorsBrushesFromResources

    /// <summary>
    /// Each listed key must exist as a Color resource, or Init throws.
    /// </summary>
    private static void _LoadColorsFromResources(IThemeVariantProvider resources)
    {
        using var lockScope = _lockDicts.EnterScope();
        _LoadColorFromResources(resources, "alpha_1");
        _LoadColorFromResources(resources, "text_01");
        _LoadColorFromResources(resources, "text_02");
        _LoadColorFromResources(resources, "text_03");
        _LoadColorFromResources(resources, "icon_1");
        _LoadColorFromResources(resources, "icon_2");
        _LoadColorFromResources(resources, "primary");
        _LoadColorFromResources(resources, "green");
        _LoadColorFromResources(resources, "yellow");
        _LoadColorFromResources(resources, "main_bg");
        _LoadColorFromResources(resources, "main_header_bg");
        _LoadColorFromResources(resources, "dropdown_bg");
        _LoadColorFromResources(resources, "divider_border");
        _LoadColorFromResources(resources, "transparent");
        _LoadColorFromResources(resources, "level_signal_default");
        _LoadColorFromResources(resources, "graph_gridlines");
        _LoadColorFromResources(resources, "graph_grid_cross");
        _LoadColorFromResources(resources, "graph_series1");
        _LoadColorFromResources(resources, "graph_series2");
        _LoadColorFromResources(resources, "graph_seriesminus");
        _LoadColorFromResources(resources, "vchart_volume_up");
        _LoadColorFromResources(resources, "vchart_volume_down");
        _LoadColorFromResources(resources, "StopOrderColor");
        _LoadColorFromResources(resources, "AlertsTabBackground");
        _LoadColorFromResources(resources, "text_green");
        _LoadColorFromResources(resources, "text_red");
        _LoadColorFromResources(resources, "text_aggregated_long");
        _LoadColorFromResources(resources, "text_aggregated_short");
    } // _LoadColorsFromResources

    private static void _LoadBrushFromResources(IThemeVariantProvider resources, string keyword)
    {
        // The lookup always asks the provider for the Obsidian theme variant, whichever provider
        // was passed in.
        resources.TryGetResource(keyword, ThemeVariants.Obsidian, out var obj);
        if (obj is not SolidColorBrush resource)
            throw new MissingMemberException($"Missing or invalid {keyword} solid brush in the Resources");
        // If a key is added twice, the first value is kept.
        _themeBrushes.TryAdd(keyword, resource);
    } // _LoadBrushFromResources

    private static void _LoadColorFromResources(IThemeVariantProvider resources, string keyword)
    {
        resources.TryGetResource(keyword, ThemeVariants.Obsidian, out var obj);
        if (obj is not Color resource)
            throw new MissingMemberException($"Missing or invalid {keyword} color in the Resources");
        _themeColors.TryAdd(keyword, resource);
    } // _LoadColorFromResources

    /// <summary>
    /// Rebuilds the preset palette and both selection lists. It runs from Init and again on every
    /// language change.
    /// </summary>
    private static void _SetDefaultColors()
    {
        using var lockScope = _lockDicts.EnterScope();
        // Assigns a new dictionary, so anyone holding the previous instance keeps the old entries.
        DefaultColors = new Dictionary<string, DefaultColor>(StringComparer.Ordinal);
        DefaultColors.TryAdd(TealColor, new DefaultColor(Color.FromRgb(48, 57, 212)));
        DefaultColors.TryAdd(GreenColor, new DefaultColor(Color.FromRgb(1, 101, 86)));
        DefaultColors.TryAdd(OrangeColor, new DefaultColor(Color.FromRgb(195, 100, 16)));
        DefaultColors.TryAdd(RedColor, new DefaultColor(Color.FromRgb(252, 97, 97)));
        DefaultColors.TryAdd(MagentaColor, new DefaultColor(Color.FromRgb(236, 77, 188)));
        DefaultColors.TryAdd(PurpleColor, new DefaultColor(Color.FromRgb(90, 37, 167)));
        // The list is appended to and not cleared first. On a rebuild it briefly holds twelve
        // entries, and the oldest six are then removed, leaving only the new six.
        DefaultColorsList.AddRange(DefaultColors.Values);
        if (DefaultColorsList.Count > DefaultColors.Count)
            DefaultColorsList.RemoveRange(0, DefaultColors.Count);

        // Built from theme colours, so Init must load them before calling this method.
        var favoriteGroupColors = new[] {
            new DefaultColor(GetColor("transparent")),
            new DefaultColor(GetColor("primary")),
            new DefaultColor(GetColor("green")),
            new DefaultColor(GetColor("yellow"))
        };
        // Cleared and refilled, so the list keeps exactly these four entries.
        FavoriteGroupColorList.Clear();
        FavoriteGroupColorList.AddRange(favoriteGroupColors);
    } // _SetDefaultColors

    /// <summary>
    /// Runs on language changes and rebuilds the preset palette only.
    /// </summary>
    private static void LocalizerLanguageChanged(object sender, string cultureName)
    {
        _SetDefaultColors();
    } // LocalizerLanguageChanged
}
