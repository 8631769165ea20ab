/*
 * Lets the user view, edit, save and load the colors of the Obsidian theme. Each color property
 * reads and writes one entry of the dictionary ThemesManager returns for Obsidian, keyed by the
 * property's own name, so values live in those resources and not in fields of this class. Export
 * walks every color and writes one "key=color" line per color to a text file chosen through the
 * active window's save picker. Import reads such a file back and pushes each recognized line
 * through the matching property setter. The two commands exposed for binding run these two
 * methods.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ReactiveUI;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Models.Configuration.App.Enums;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

internal sealed class ThemeWindowViewModel
{
    #region Fields

    /// <summary>
    /// Each command wraps an async void method, so the command's execution ends when that method
    /// reaches its first await, before the picker closes or any file is touched.
    /// </summary>
    private ReactiveCommand<Unit, Unit> _exportColorsCommand;
    private ReactiveCommand<Unit, Unit> _importColorsCommand;

    private HeaderPanelViewModel _headerViewModel;

    #endregion

    #region Constructors

    /// <summary>
    /// Creates the header panel view model and both commands up front, so the getters below never
    /// return null.
    /// </summary>
    public ThemeWindowViewModel()
    {
        _headerViewModel = new HeaderPanelViewModel(true, false, false);

        _exportColorsCommand = ReactiveCommand.Create(ExportColorsAsync);
        _importColorsCommand = ReactiveCommand.Create(ImportColorsAsync);
    }

    #endregion

    #region Public and private methods

    /// <summary>
    /// Reads a theme file line by line and applies each entry it recognizes, leaving every other
    /// color as it was. A line counts only when splitting on '=' yields exactly two parts and the
    /// right part parses as a Color. For example, "primary = #FF112233" trims to key "primary" and
    /// sets that resource, while "a=b=c", blank lines, unparsable values and unknown keys are
    /// skipped without error. If a key appears twice, the later line wins because each match simply
    /// overwrites the resource.
    /// </summary>
    public async void ImportColorsAsync()
    {
        FilePickerOpenOptions settings = new()
        {
            Title = $"Загрузить тему",
            FileTypeFilter =
            [
                new(name: "Text File")
                {
                    Patterns = ["*.txt"],
                },
            ],
            AllowMultiple = false,
        };

        // Nothing happens when no window is active, since the picker needs a window's storage
        // provider.
        if (ProgramCore.DockingManager.ActiveWindow is { } mainWindow)
        {
            // ConfigureAwait(true) keeps the code after this await on the UI thread, where the
            // theme resources are then set.
            var result = await mainWindow.MainWindow.StorageProvider.OpenFilePickerAsync(settings).ConfigureAwait(true);

            // Cancelling the picker yields null or an empty list. With AllowMultiple off, only the
            // first entry is ever read.
            if (result is not null)
            {
                if (result.Count != 0)
                {
                    // ReadAllLinesAsync splits on both "\r\n" and "\n", so files written by
                    // ExportColorsAsync or edited by hand on any platform read the same way.
                    var lines = await File.ReadAllLinesAsync(result[0].Path.LocalPath).ConfigureAwait(true);

                    foreach (var line in lines)
                    {
                        var parts = line.Split('=');

                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim();

                            if (Color.TryParse(parts[1].Trim(), out var color))
                            {
                                // These keys must match the strings in ExportColorsAsync and the
                                // property names below, because nameof(property) is also the
                                // resource key. Changing one side alone breaks the round trip for
                                // that color.
                                switch (key)
                                {
                                    case "primary": primary = color; break;
                                    case "primary_hov": primary_hov = color; break;
                                    case "primary_act": primary_act = color; break;
                                    case "green": green = color; break;
                                    case "red": red = color; break;
                                    case "yellow": yellow = color; break;
                                    case "alpha_1": alpha_1 = color; break;
                                    case "alpha_2": alpha_2 = color; break;
                                    case "alpha_3": alpha_3 = color; break;
                                    case "main_bg": main_bg = color; break;
                                    case "main_header_bg": main_header_bg = color; break;
                                    case "dropdown_bg": dropdown_bg = color; break;
                                    case "text_01": text_01 = color; break;
                                    case "text_02": text_02 = color; break;
                                    case "text_03": text_03 = color; break;
                                    case "divider_border": divider_border = color; break;
                                    case "tabheader_bg": tabheader_bg = color; break;
                                    case "tabheader_active_bg": tabheader_active_bg = color; break;
                                    case "tabheader_notification_bg": tabheader_notification_bg = color; break;
                                    case "icon_1": icon_1 = color; break;
                                    case "icon_2": icon_2 = color; break;
                                    case "popup_border": popup_border = color; break;
                                    case "popup_bg_2": popup_bg_2 = color; break;
                                    case "tooltip_bg": tooltip_bg = color; break;
                                    case "input_active_bg": input_active_bg = color; break;
                                    case "connection_inactive": connection_inactive = color; break;
                                    case "level_signal_default": level_signal_default = color; break;
                                    case "ping_good_bg": ping_good_bg = color; break;
                                    case "order_counter_bg": order_counter_bg = color; break;
                                    case "tiker_cell_copy_bg": tiker_cell_copy_bg = color; break;
                                    case "dropdown_border": dropdown_border = color; break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes all 31 theme colors to a text file in a fixed order, one "name=value" line each, in
    /// the format ImportColorsAsync reads back.
    /// </summary>
    public async void ExportColorsAsync()
    {
        FilePickerSaveOptions settings = new()
        {
            Title = $"Сохранить тему",
            FileTypeChoices =
            [
                new(name: "Text File")
                {
                    Patterns = ["*.txt"],
                },
            ],
            SuggestedFileName = $"theme_export.txt",
        };

        if (ProgramCore.DockingManager.ActiveWindow is { } mainWindow)
        {
            // If the dialog is cancelled, the result is null and path stays null, so the
            // whitespace check below returns without writing a file.
            var result = await mainWindow.MainWindow.StorageProvider.SaveFilePickerAsync(settings).ConfigureAwait(false);
            var path = result?.Path.LocalPath;

            if (!string.IsNullOrWhiteSpace(path))
            {
                var newFile = new StringBuilder();

                // Each getter fetches the color from the theme resources at this moment, so the
                // file holds the current values, with Colors.Black for any key the dictionary
                // lacks.
                AppendColor("primary", this.primary, ref newFile);
                AppendColor("primary_hov", this.primary_hov, ref newFile);
                AppendColor("primary_act", this.primary_act, ref newFile);
                AppendColor("green", this.green, ref newFile);
                AppendColor("red", this.red, ref newFile);
                AppendColor("yellow", this.yellow, ref newFile);
                AppendColor("alpha_1", this.alpha_1, ref newFile);
                AppendColor("alpha_2", this.alpha_2, ref newFile);
                AppendColor("alpha_3", this.alpha_3, ref newFile);
                AppendColor("main_bg", this.main_bg, ref newFile);
                AppendColor("main_header_bg", this.main_header_bg, ref newFile);
                AppendColor("dropdown_bg", this.dropdown_bg, ref newFile);
                AppendColor("text_01", this.text_01, ref newFile);
                AppendColor("text_02", this.text_02, ref newFile);
                AppendColor("text_03", this.text_03, ref newFile);
                AppendColor("divider_border", this.divider_border, ref newFile);
                AppendColor("tabheader_bg", this.tabheader_bg, ref newFile);
                AppendColor("tabheader_active_bg", this.tabheader_active_bg, ref newFile);
                AppendColor("tabheader_notification_bg", this.tabheader_notification_bg, ref newFile);
                AppendColor("icon_1", this.icon_1, ref newFile);
                AppendColor("icon_2", this.icon_2, ref newFile);
                AppendColor("popup_border", this.popup_border, ref newFile);
                AppendColor("popup_bg_2", this.popup_bg_2, ref newFile);
                AppendColor("tooltip_bg", this.tooltip_bg, ref newFile);
                AppendColor("input_active_bg", this.input_active_bg, ref newFile);
                AppendColor("connection_inactive", this.connection_inactive, ref newFile);
                AppendColor("level_signal_default", this.level_signal_default, ref newFile);
                AppendColor("ping_good_bg", this.ping_good_bg, ref newFile);
                AppendColor("order_counter_bg", this.order_counter_bg, ref newFile);
                AppendColor("tiker_cell_copy_bg", this.tiker_cell_copy_bg, ref newFile);
                AppendColor("dropdown_border", this.dropdown_border, ref newFile);

                await File.WriteAllTextAsync(path, newFile.ToString()).ConfigureAwait(false);

                // Formats with the invariant culture so the line text does not depend on the
                // user's locale. The value comes from Color.ToString, which Color.TryParse accepts
                // on import.
                static void AppendColor(string name, Color color, ref StringBuilder builder) => builder.AppendLine(CultureInfo.InvariantCulture, $"{name}={color.ToString()}");
            }
        }
    }

    #endregion

    #region Public and private methods - Themes colors

    /// <summary>
    /// Looks the key up in the Obsidian theme resources for the Obsidian variant. It falls back to
    /// Colors.Black when the key is missing or holds something other than a Color, such as a brush,
    /// so a getter never throws for an absent key and an export always has a value for every name.
    /// </summary>
    private Color SearchResourceKeyColor(string key)
    {
        var themeResources = ThemesManager.GetResources(ThemeType.Obsidian);

        if (themeResources.TryGetResource(key, ThemeVariants.Obsidian, out var result))
        {
            if (result is Color colorResult)
            {
                return colorResult;
            }
        }

        return Colors.Black;
    }

    /// <summary>
    /// Writes only when the Obsidian resources come back as a ResourceDictionary. Otherwise the
    /// value is dropped with no error, and the getter keeps returning the old color. Assigning
    /// through the indexer adds the key if it is absent and replaces it otherwise.
    /// </summary>
    private void SetThemeColor(string key, Color value)
    {
        var resources = ThemesManager.GetResources(ThemeType.Obsidian) as ResourceDictionary;

        if (resources is not null)
        {
            resources[key] = value;
        }
    }

    #endregion

    #region Properties

    public ReactiveCommand<Unit, Unit> ExportColorsCommand
    {
        get { return _exportColorsCommand; }

        private set { _exportColorsCommand = value; }
    }

    public ReactiveCommand<Unit, Unit> ImportColorsCommand
    {
        get { return _importColorsCommand; }

        private set { _importColorsCommand = value; }
    }

    public HeaderPanelViewModel HeaderViewModel
    {
        get { return _headerViewModel; }

        private set { _headerViewModel = value; }
    }

    /// <summary>
    /// Each color property is a pass-through: nameof supplies the resource key, the getter reads
    /// through SearchResourceKeyColor and the setter writes through SetThemeColor. There is no
    /// backing field and no change notification raised here.
    /// </summary>
    public Color primary
    {
        get => SearchResourceKeyColor(nameof(primary));
        set => SetThemeColor(nameof(primary), value);
    }

    public Color primary_hov
    {
        get => SearchResourceKeyColor(nameof(primary_hov));
        set => SetThemeColor(nameof(primary_hov), value);
    }

    public Color primary_act
    {
        get => SearchResourceKeyColor(nameof(primary_act));
        set => SetThemeColor(nameof(primary_act), value);
    }

    public Color green
    {
        get => SearchResourceKeyColor(nameof(green));
        set => SetThemeColor(nameof(green), value);
    }

    public Color red
    {
        get => SearchResourceKeyColor(nameof(red));
        set => SetThemeColor(nameof(red), value);
    }

    public Color yellow
    {
        get => SearchResourceKeyColor(nameof(yellow));
        set => SetThemeColor(nameof(yellow), value);
    }

    public Color alpha_1
    {
        get => SearchResourceKeyColor(nameof(alpha_1));
        set => SetThemeColor(nameof(alpha_1), value);
    }

    public Color alpha_2
    {
        get => SearchResourceKeyColor(nameof(alpha_2));
        set => SetThemeColor(nameof(alpha_2), value);
    }

    public Color alpha_3
    {
        get => SearchResourceKeyColor(nameof(alpha_3));
        set => SetThemeColor(nameof(alpha_3), value);
    }

    public Color main_bg
    {
        get => SearchResourceKeyColor(nameof(main_bg));
        set => SetThemeColor(nameof(main_bg), value);
    }

    public Color main_header_bg
    {
        get => SearchResourceKeyColor(nameof(main_header_bg));
        set => SetThemeColor(nameof(main_header_bg), value);
    }

    public Color dropdown_bg
    {
        get => SearchResourceKeyColor(nameof(dropdown_bg));
        set => SetThemeColor(nameof(dropdown_bg), value);
    }

    public Color text_01
    {
        get => SearchResourceKeyColor(nameof(text_01));
        set => SetThemeColor(nameof(text_01), value);
    }

    public Color text_02
    {
        get => SearchResourceKeyColor(nameof(text_02));
        set => SetThemeColor(nameof(text_02), value);
    }

    public Color text_03
    {
        get => SearchResourceKeyColor(nameof(text_03));
        set => SetThemeColor(nameof(text_03), value);
    }

    public Color divider_border
    {
        get => SearchResourceKeyColor(nameof(divider_border));
        set => SetThemeColor(nameof(divider_border), value);
    }

    public Color tabheader_bg
    {
        get => SearchResourceKeyColor(nameof(tabheader_bg));
        set => SetThemeColor(nameof(tabheader_bg), value);
    }

    public Color tabheader_active_bg
    {
        get => SearchResourceKeyColor(nameof(tabheader_active_bg));
        set => SetThemeColor(nameof(tabheader_active_bg), value);
    }

    public Color tabheader_notification_bg
    {
        get => SearchResourceKeyColor(nameof(tabheader_notification_bg));
        set => SetThemeColor(nameof(tabheader_notification_bg), value);
    }

    public Color icon_1
    {
        get => SearchResourceKeyColor(nameof(icon_1));
        set => SetThemeColor(nameof(icon_1), value);
    }

    public Color icon_2
    {
        get => SearchResourceKeyColor(nameof(icon_2));
        set => SetThemeColor(nameof(icon_2), value);
    }

    public Color popup_border
    {
        get => SearchResourceKeyColor(nameof(popup_border));
        set => SetThemeColor(nameof(popup_border), value);
    }

    public Color popup_bg_2
    {
        get => SearchResourceKeyColor(nameof(popup_bg_2));
        set => SetThemeColor(nameof(popup_bg_2), value);
    }

    public Color tooltip_bg
    {
        get => SearchResourceKeyColor(nameof(tooltip_bg));
        set => SetThemeColor(nameof(tooltip_bg), value);
    }

    public Color input_active_bg
    {
        get => SearchResourceKeyColor(nameof(input_active_bg));
        set => SetThemeColor(nameof(input_active_bg), value);
    }

    public Color connection_inactive
    {
        get => SearchResourceKeyColor(nameof(connection_inactive));
        set => SetThemeColor(nameof(connection_inactive), value);
    }

    public Color level_signal_default
    {
        get => SearchResourceKeyColor(nameof(level_signal_default));
        set => SetThemeColor(nameof(level_signal_default), value);
    }

    public Color ping_good_bg
    {
        get => SearchResourceKeyColor(nameof(ping_good_bg));
        set => SetThemeColor(nameof(ping_good_bg), value);
    }

    public Color order_counter_bg
    {
        get => SearchResourceKeyColor(nameof(order_counter_bg));
        set => SetThemeColor(nameof(order_counter_bg), value);
    }

    /// <summary>
    /// This key keeps this exact spelling in the resource dictionary, the import switch and the
    /// export list. Changing the spelling in one place only would stop this color from
    /// round-tripping.
    /// </summary>
    public Color tiker_cell_copy_bg
    {
        get => SearchResourceKeyColor(nameof(tiker_cell_copy_bg));
        set => SetThemeColor(nameof(tiker_cell_copy_bg), value);
    }

    /// <summary>
    /// Last of the 31 keys. A new color needs a property here, a case in ImportColorsAsync and an
    /// AppendColor call in ExportColorsAsync to take part in both directions.
    /// </summary>
    public Color dropdown_border
    {
        get => SearchResourceKeyColor(nameof(dropdown_border));
        set => SetThemeColor(nameof(dropdown_border), value);
    }

    #endregion
}
