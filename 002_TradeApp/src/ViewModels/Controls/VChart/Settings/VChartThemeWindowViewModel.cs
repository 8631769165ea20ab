/*
 * Backs the chart theme editor window. It chooses the ThemeSettings object to edit, copies that
 * theme's SkiaSharp colors into Avalonia Color properties for binding, and writes each changed
 * color back into the theme before asking ThemesManager to refresh the chart. For a new theme it
 * edits a clone of the source. For an existing theme it edits the source itself and keeps a clone
 * as a snapshot. The constructor switches the global chart theme type to Custom and points
 * ThemeSettings.Instance at the edited theme. Save adds a new theme to UserThemes, while
 * RestoreDefaults reverts the type switch and, for edits, swaps the snapshot back in.
 */
using System;
using System.Linq;
using Avalonia.Data;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using TradeApp.Core;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Settings;

namespace TradeApp.ViewModels.Controls.VChart.Settings;

internal sealed class VChartThemeWindowViewModel : ViewModelBase
{

    #region Fields

    /// <summary>
    /// Undo snapshot when editing an existing theme, taken as a clone before any change. When
    /// creating a theme it is the source template itself. RestoreDefaults puts it back into
    /// UserThemes and, if the chart type was Custom, into ThemeSettings.Instance.
    /// </summary>
    private readonly ThemeSettings         _originalTheme;
    /// <summary>
    /// Chart theme type active when the window opened, with null read as Obsidian. It is kept
    /// because the constructor overwrites the setting with Custom and RestoreDefaults has to write
    /// it back.
    /// </summary>
    private readonly VChartThemeType       _originalVChartTheme;
    /// <summary>
    /// The object every setter mutates. For an existing theme this is the very instance stored in
    /// UserThemes, so edits are visible in that list before any save.
    /// </summary>
    private readonly ThemeSettings         _currentTheme;
    /// <summary>
    /// Selects the branch in the constructor, Save and RestoreDefaults: new themes are added on
    /// save, and existing ones are swapped back on cancel.
    /// </summary>
    private readonly bool                  _isNewTheme;

    /// <summary>
    /// Starts true because a new theme gets a generated title and an existing theme keeps its
    /// stored one. The Title setter updates it on every assignment.
    /// </summary>
    private bool                           _canBeSaved = true;

    /// <summary>
    /// Backing values in Avalonia Color form, filled once by SetColorsProps straight from the theme
    /// so that construction triggers no setter and no chart refresh. After that, each is changed
    /// only through its property setter.
    /// </summary>
    private Color                          _backColor;
    private Color                          _backMenuColor;
    private Color                          _borderColor;
    private Color                          _upBackColor;
    private Color                          _upTextColor;
    private Color                          _downBackColor;
    private Color                          _downTextColor;
    private Color                          _iconsColor;
    private Color                          _iconsActiveColor;
    private Color                          _axisBack;
    private Color                          _axisText;
    private Color                          _fore01Color;
    private Color                          _sessionBackColor;
    private Color                          _sessionStartLineColor;
    private Color                          _scaleColor;
    private Color                          _crossColor;
    private Color                          _crossTextColor;
    private Color                          _rulerColor;
    private Color                          _rulerTextColor;
    private Color                          _gridColor;
    private Color                          _downFill;
    private Color                          _downBorder;
    private Color                          _downWick;
    private Color                          _upFill;
    private Color                          _upBorder;
    private Color                          _upWick;

    private Color                          _longOrderColor;
    private Color                          _shortOrderColor;
    private Color                          _indicatorsBackColor;

    private Color                          _shortLimitOrderColor;
    private Color                          _longLimitOrderColor;
    private Color                          _stopOrderColor;
    private Color                          _slOrderColor;
    private Color                          _tpOrderColor;
    private Color                          _textStrategicOrderColor;
    private Color                          _textLimitOrderColor;
    private Color                          _positionTextColor;
    private Color                          _dealTextColor;
    private Color                          _positionPositiveBackColor;
    private Color                          _positionNegativeBackColor;
    private Color                          _pnlPositiveBackColor;
    private Color                          _pnlNegativeBackColor;

    private Color                          _longLevel2BackColor;
    private Color                          _shortLevel2BackColor;

    private HeaderPanelViewModel _headerViewModel;

    #endregion

    public VChartThemeWindowViewModel(ThemeSettings source, bool isNewTheme)
    {
        _headerViewModel = new HeaderPanelViewModel(true, false, false);

        // New theme: edit a clone so the source template stays as it was, and keep the source as
        // _originalTheme.
        if (isNewTheme)
        {
            _currentTheme = source.Clone() as ThemeSettings;
            // The starting title comes from StringUtility.GenerateUniqueTitle. It is given the
            // localized default title, the titles of all current user themes, and a space as the
            // separator argument.
            _currentTheme.Title = StringUtility.GenerateUniqueTitle(ProgramCore.Localizer["DefaultThemeTitle"], false, true, ChartViewModelNew.UserThemes.Select(x => x.Title), ' ');
            // CreationDate is local time, taken from DateTime.Now.
            _currentTheme.CreationDate = DateTime.Now;
            _originalTheme = source;
        }
        else
        {
            // Existing theme: edit the stored object in place and keep a clone made before any
            // change for RestoreDefaults.
            _currentTheme = source;
            _originalTheme = source.Clone() as ThemeSettings;
        }
        _isNewTheme = isNewTheme;
        // A null setting is recorded as Obsidian. So cancelling a window that opened with no theme
        // type set writes Obsidian back, not null.
        _originalVChartTheme = ProgramCore.ConfigManager.General.VChartTheme ?? VChartThemeType.Obsidian;

        // Custom stays in effect after Save; only RestoreDefaults writes the recorded type back.
        ProgramCore.ConfigManager.General.VChartTheme = VChartThemeType.Custom;

        // Fills the backing fields directly instead of through the properties, so no UpdateTheme
        // call happens during construction.
        SetColorsProps();
        // From here on ThemeSettings.Instance is the edited object. Save relies on this when it
        // adds Instance to UserThemes for a new theme.
        ThemeSettings.Instance = _currentTheme;
    }

    /// <summary>
    /// Fixed at 800 units, or 815 on macOS.
    /// </summary>
    public double WindowHeight
    {
        get
        {
            var height = 800;
            if (ProgramCore.IsMacOS)
            {
                height += 15;
            }
            return height;
        }
    }

    /// <summary>
    /// Validated on every assignment. A rejected value throws DataValidationException, which
    /// Avalonia bindings show as a validation error, and leaves _currentTheme.Title unchanged.
    /// </summary>
    public string Title
    {
        get => _currentTheme.Title;
        set
        {
            // Re-entering the current title is accepted. This also lets an existing theme keep its
            // own name even though that theme is itself in UserThemes. This path raises no change
            // notification for Title.
            if (string.Equals(_currentTheme.Title, value, StringComparison.Ordinal))
            {
                CanBeSaved = true;
                return;
            }
            // Null, empty or whitespace-only titles such as "   " block saving.
            if (string.IsNullOrWhiteSpace(value))
            {
                CanBeSaved = false;
                throw new DataValidationException(ProgramCore.Localizer["ThemeTitleRequired"]);
            }

            // Comparison is ordinal and exact. With a theme named "Dark" already stored, "Dark" is
            // rejected, but "dark" or "Dark " is accepted.
            foreach (var th in ChartViewModelNew.UserThemes)
            {
                if (th.Title.Equals(value, StringComparison.Ordinal))
                {
                    CanBeSaved = false;
                    throw new DataValidationException(ProgramCore.Localizer["VChartThemeDuplicatesHint"]);
                }
            }

            // Only a value that passed both checks reaches the model and re-enables saving.
            _currentTheme.Title = value;
            CanBeSaved = true;

            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(CanBeSaved));
        }
    }

    /// <summary>
    /// Bound flag that gates saving. It raises a change notification only when the value actually
    /// flips.
    /// </summary>
    public bool CanBeSaved
    {
        get => _canBeSaved;
        set
        {
            if (_canBeSaved == value)
            {
                return;
            }
            _canBeSaved = value;
            RaisePropertyChanged(nameof(CanBeSaved));
        }
    }

    /// <summary>
    /// Every color property follows this pattern. It skips equal values so repeated binding writes
    /// cause no redraw, stores the Avalonia color, converts it with ToSKColor into the matching
    /// theme section, and then calls UpdateTheme for the chart provider. Unlike Title, these
    /// setters raise no PropertyChanged.
    /// </summary>
    public Color BackColor
    {
        get => _backColor;
        set
        {
            if (_backColor == value)
            {
                return;
            }
            _backColor = value;
            _currentTheme.Global.BackColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color BackMenuColor
    {
        get => _backMenuColor;
        set
        {
            if (_backMenuColor == value)
            {
                return;
            }
            _backMenuColor = value;
            _currentTheme.Global.BackMenuColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color BorderColor
    {
        get => _borderColor;
        set
        {
            if (_borderColor == value)
            {
                return;
            }
            _borderColor = value;
            _currentTheme.Global.BorderColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// The up and down back and text colors live in the Axis section of the theme, not in Candles.
    /// </summary>
    public Color UpBackColor
    {
        get => _upBackColor;
        set
        {
            if (_upBackColor == value)
            {
                return;
            }
            _upBackColor = value;
            _currentTheme.Axis.UpBackColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color UpTextColor
    {
        get => _upTextColor;
        set
        {
            if (_upTextColor == value)
            {
                return;
            }
            _upTextColor = value;
            _currentTheme.Axis.UpTextColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color DownBackColor
    {
        get => _downBackColor;
        set
        {
            if (_downBackColor == value)
            {
                return;
            }
            _downBackColor = value;
            _currentTheme.Axis.DownBackColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color DownTextColor
    {
        get => _downTextColor;
        set
        {
            if (_downTextColor == value)
            {
                return;
            }
            _downTextColor = value;
            _currentTheme.Axis.DownTextColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// Maps to Global.IconColor; the Active variant below maps to Global.IconActiveColor.
    /// </summary>
    public Color IconsColor
    {
        get => _iconsColor;
        set
        {
            if (_iconsColor == value)
            {
                return;
            }
            _iconsColor = value;
            _currentTheme.Global.IconColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color IconsActiveColor
    {
        get => _iconsActiveColor;
        set
        {
            if (_iconsActiveColor == value)
            {
                return;
            }
            _iconsActiveColor = value;
            _currentTheme.Global.IconActiveColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color AxisBack
    {
        get => _axisBack;
        set
        {
            if (_axisBack == value)
            {
                return;
            }
            _axisBack = value;
            _currentTheme.Axis.BackColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// Writes Axis.ForeColor, while Fore01Color writes Global.ForeColor.
    /// </summary>
    public Color AxisText
    {
        get => _axisText;
        set
        {
            if (_axisText == value)
            {
                return;
            }
            _axisText = value;
            _currentTheme.Axis.ForeColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// The only setter that writes two theme values: the SkiaSharp ForeColor and a new Avalonia
    /// SolidColorBrush for ForeBrush, both built from the same color.
    /// </summary>
    public Color Fore01Color
    {
        get => _fore01Color;
        set
        {
            if (_fore01Color == value)
            {
                return;
            }
            _fore01Color = value;
            _currentTheme.Global.ForeColor = value.ToSKColor();
            _currentTheme.Global.ForeBrush = new SolidColorBrush(value);

            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color GridColor
    {
        get => _gridColor;
        set
        {
            if (_gridColor == value)
            {
                return;
            }
            _gridColor = value;
            _currentTheme.Global.GridColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so ProductContext.Current is read only once IsInitialized is
    /// true.
    /// </summary>
    public bool IsPropMode => ProductContext.IsInitialized && ProductContext.Current.IsProp;

    public Color SessionStartLineColor
    {
        get => _sessionStartLineColor;
        set
        {
            if (_sessionStartLineColor == value)
            {
                return;
            }
            _sessionStartLineColor = value;
            _currentTheme.Global.SessionStartLineColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color ScaleColor
    {
        get => _scaleColor;
        set
        {
            if (_scaleColor == value)
            {
                return;
            }
            _scaleColor = value;
            _currentTheme.Axis.ScaleColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);

        }
    }

    /// <summary>
    /// The cross color and its text color are stored in the Axis section, while RulerColor and
    /// RulerTextColor below go to Global.
    /// </summary>
    public Color CrossColor
    {
        get => _crossColor;
        set
        {
            if (_crossColor == value)
            {
                return;
            }
            _crossColor = value;
            _currentTheme.Axis.CrossColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color CrossTextColor
    {
        get => _crossTextColor;
        set
        {
            if (_crossTextColor == value)
            {
                return;
            }
            _crossTextColor = value;
            _currentTheme.Axis.CrossTextColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color RulerColor
    {
        get => _rulerColor;
        set
        {
            if (_rulerColor == value)
            {
                return;
            }
            _rulerColor = value;
            _currentTheme.Global.RulerColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color RulerTextColor
    {
        get => _rulerTextColor;
        set
        {
            if (_rulerTextColor == value)
            {
                return;
            }
            _rulerTextColor = value;
            _currentTheme.Global.RulerTextColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// Candle colors are split into fill, border and wick for each direction, all stored in the
    /// Candles section.
    /// </summary>
    public Color DownFill
    {
        get => _downFill;
        set
        {
            if (_downFill == value)
            {
                return;
            }
            _downFill = value;
            _currentTheme.Candles.DownFill = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color DownBorder
    {
        get => _downBorder;
        set
        {
            if (_downBorder == value)
            {
                return;
            }
            _downBorder = value;
            _currentTheme.Candles.DownBorder = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color DownWick
    {
        get => _downWick;
        set
        {
            if (_downWick == value)
            {
                return;
            }
            _downWick = value;
            _currentTheme.Candles.DownWick = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color UpFill
    {
        get => _upFill;
        set
        {
            if (_upFill == value)
            {
                return;
            }
            _upFill = value;
            _currentTheme.Candles.UpFill = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color UpBorder
    {
        get => _upBorder;
        set
        {
            if (_upBorder == value)
            {
                return;
            }
            _upBorder = value;
            _currentTheme.Candles.UpBorder = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color UpWick
    {
        get => _upWick;
        set
        {
            if (_upWick == value)
            {
                return;
            }
            _upWick = value;
            _currentTheme.Candles.UpWick = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// LongColor and ShortColor are backed by _longOrderColor and _shortOrderColor and write
    /// Bars.LongColor and Bars.ShortColor.
    /// </summary>
    public Color LongColor
    {
        get => _longOrderColor;
        set
        {
            if (_longOrderColor == value)
            {
                return;
            }
            _longOrderColor = value;
            _currentTheme.Bars.LongColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color ShortColor
    {
        get => _shortOrderColor;
        set
        {
            if (_shortOrderColor == value)
            {
                return;
            }
            _shortOrderColor = value;
            _currentTheme.Bars.ShortColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color IndicatorsBackColor
    {
        get => _indicatorsBackColor;
        set
        {
            if (_indicatorsBackColor == value)
            {
                return;
            }
            _indicatorsBackColor = value;
            _currentTheme.Indicators.BackColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color ShortLimitOrderColor
    {
        get => _shortLimitOrderColor;
        set
        {
            if (_shortLimitOrderColor == value)
            {
                return;
            }
            _shortLimitOrderColor = value;
            _currentTheme.Trading.ShortLimitOrderColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color LongLimitOrderColor
    {
        get => _longLimitOrderColor;
        set
        {
            if (_longLimitOrderColor == value)
            {
                return;
            }
            _longLimitOrderColor = value;
            _currentTheme.Trading.LongLimitOrderColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// The order label text colors map to Trading.ForeStrategicColor and Trading.ForeLimitColor.
    /// </summary>
    public Color TextStrategicOrderColor
    {
        get => _textStrategicOrderColor;
        set
        {
            if (_textStrategicOrderColor == value)
            {
                return;
            }
            _textStrategicOrderColor = value;
            _currentTheme.Trading.ForeStrategicColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color TextLimitOrderColor
    {
        get => _textLimitOrderColor;
        set
        {
            if (_textLimitOrderColor == value)
            {
                return;
            }
            _textLimitOrderColor = value;
            _currentTheme.Trading.ForeLimitColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color StopOrderColor
    {
        get => _stopOrderColor;
        set
        {
            if (_stopOrderColor == value)
            {
                return;
            }
            _stopOrderColor = value;
            _currentTheme.Trading.StopOrderColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color SLOrderColor
    {
        get => _slOrderColor;
        set
        {
            if (_slOrderColor == value)
            {
                return;
            }
            _slOrderColor = value;
            _currentTheme.Trading.SLOrderColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color PositionPositiveBackColor
    {
        get => _positionPositiveBackColor;
        set
        {
            if (_positionPositiveBackColor == value)
            {
                return;
            }
            _positionPositiveBackColor = value;
            _currentTheme.Trading.BackPositionPositiveColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color PositionNegativeBackColor
    {
        get => _positionNegativeBackColor;
        set
        {
            if (_positionNegativeBackColor == value)
            {
                return;
            }
            _positionNegativeBackColor = value;
            _currentTheme.Trading.BackPositionNegativeColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color PnlPositiveBackColor
    {
        get => _pnlPositiveBackColor;
        set
        {
            if (_pnlPositiveBackColor == value)
            {
                return;
            }
            _pnlPositiveBackColor = value;
            _currentTheme.Trading.BackPnlPositiveColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color PnlNegativeBackColor
    {
        get => _pnlNegativeBackColor;
        set
        {
            if (_pnlNegativeBackColor == value)
            {
                return;
            }
            _pnlNegativeBackColor = value;
            _currentTheme.Trading.BackPnlNegativeColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// PositionTextColor and DealTextColor map to Trading.ForePositionColor and
    /// Trading.ForePositionColor2 respectively.
    /// </summary>
    public Color PositionTextColor
    {
        get => _positionTextColor;
        set
        {
            if (_positionTextColor == value)
            {
                return;
            }
            _positionTextColor = value;
            _currentTheme.Trading.ForePositionColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    public Color DealTextColor
    {
        get => _dealTextColor;
        set
        {
            if (_dealTextColor == value)
            {
                return;
            }
            _dealTextColor = value;
            _currentTheme.Trading.ForePositionColor2 = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// Declared last but loaded with the other Trading colors in SetColorsProps. Any new color
    /// needs a field, a property of this shape and a matching line there.
    /// </summary>
    public Color TPOrderColor
    {
        get => _tpOrderColor;
        set
        {
            if (_tpOrderColor == value)
            {
                return;
            }
            _tpOrderColor = value;
            _currentTheme.Trading.TPOrderColor = value.ToSKColor();
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
        }
    }

    /// <summary>
    /// Created in the constructor with fixed flags; this class never calls the private setter.
    /// </summary>
    internal HeaderPanelViewModel HeaderViewModel
    {
        get => _headerViewModel;
        private set => _headerViewModel = value;
    }

    /// <summary>
    /// Cancel path. The theme's slot in UserThemes is always rolled back; ThemeSettings.Instance is
    /// rolled back only when Custom was active before; in every case the previous chart theme type
    /// is restored.
    /// </summary>
    internal void RestoreDefaults()
    {
        // A new theme is in UserThemes only after Save, so there is nothing to swap back for it
        // here.
        if (!_isNewTheme)
        {
            // The edited theme changed in place, so it is removed and the untouched snapshot is
            // inserted at the same position. This needs _currentTheme to still be in the list.
            // Example: an edited theme at index 2 of 4 is removed, and the snapshot goes back in
            // at index 2.
            var index = ChartViewModelNew.UserThemes.IndexOf(_currentTheme);
            ChartViewModelNew.UserThemes.Remove(_currentTheme);
            ChartViewModelNew.UserThemes.Insert(index, _originalTheme);
        }

        // For a new theme _originalTheme is the source template, so Instance returns to that
        // template. If Custom was not active before, Instance keeps pointing at the edited theme,
        // and only the type setting below is reverted.
        if (_originalVChartTheme == VChartThemeType.Custom)
        {
            ThemeSettings.Instance = _originalTheme;
        }
        ProgramCore.ConfigManager.General.VChartTheme = _originalVChartTheme;
    }

    /// <summary>
    /// Only new themes need work here, because an edited theme is already the object stored in
    /// UserThemes. The theme added is ThemeSettings.Instance, which the constructor set to
    /// _currentTheme.
    /// </summary>
    internal void Save()
    {
        if (_isNewTheme)
        {
            ChartViewModelNew.UserThemes.Add(ThemeSettings.Instance);
        }
    }

    /// <summary>
    /// Reads each SkiaSharp color of _currentTheme once and converts it with ToColor into the
    /// matching backing field. This is the inverse of the setters' ToSKColor calls, grouped by
    /// theme section: Global, Axis, Candles, Bars, Indicators, Trading.
    /// </summary>
    private void SetColorsProps()
    {
        _backColor = _currentTheme.Global.BackColor.ToColor();
        _backMenuColor = _currentTheme.Global.BackMenuColor.ToColor();
        _borderColor = _currentTheme.Global.BorderColor.ToColor();
        _fore01Color = _currentTheme.Global.ForeColor.ToColor();
        _sessionStartLineColor = _currentTheme.Global.SessionStartLineColor.ToColor();
        _gridColor = _currentTheme.Global.GridColor.ToColor();
        _rulerColor = _currentTheme.Global.RulerColor.ToColor();
        _rulerTextColor = _currentTheme.Global.RulerTextColor.ToColor();
        _iconsColor = _currentTheme.Global.IconColor.ToColor();
        _iconsActiveColor = _currentTheme.Global.IconActiveColor.ToColor();

        _axisBack = _currentTheme.Axis.BackColor.ToColor();
        _axisText = _currentTheme.Axis.ForeColor.ToColor();
        _scaleColor = _currentTheme.Axis.ScaleColor.ToColor();
        _crossColor = _currentTheme.Axis.CrossColor.ToColor();
        _crossTextColor = _currentTheme.Axis.CrossTextColor.ToColor();

        _upFill = _currentTheme.Candles.UpFill.ToColor();
        _upBorder = _currentTheme.Candles.UpBorder.ToColor();
        _upWick = _currentTheme.Candles.UpWick.ToColor();
        _downFill = _currentTheme.Candles.DownFill.ToColor();
        _downBorder = _currentTheme.Candles.DownBorder.ToColor();
        _downWick = _currentTheme.Candles.DownWick.ToColor();

        _longOrderColor = _currentTheme.Bars.LongColor.ToColor();
        _shortOrderColor = _currentTheme.Bars.ShortColor.ToColor();

        _indicatorsBackColor = _currentTheme.Indicators.BackColor.ToColor();

        _shortLimitOrderColor = _currentTheme.Trading.ShortLimitOrderColor.ToColor();
        _longLimitOrderColor = _currentTheme.Trading.LongLimitOrderColor.ToColor();
        _stopOrderColor = _currentTheme.Trading.StopOrderColor.ToColor();
        _slOrderColor = _currentTheme.Trading.SLOrderColor.ToColor();
        _tpOrderColor = _currentTheme.Trading.TPOrderColor.ToColor();
        _textStrategicOrderColor = _currentTheme.Trading.ForeStrategicColor.ToColor();
        _textLimitOrderColor = _currentTheme.Trading.ForeLimitColor.ToColor();
        _positionTextColor = _currentTheme.Trading.ForePositionColor.ToColor();
        _dealTextColor = _currentTheme.Trading.ForePositionColor2.ToColor();
        _positionPositiveBackColor = _currentTheme.Trading.BackPositionPositiveColor.ToColor();
        _positionNegativeBackColor = _currentTheme.Trading.BackPositionNegativeColor.ToColor();
        _pnlPositiveBackColor = _currentTheme.Trading.BackPnlPositiveColor.ToColor();
        _pnlNegativeBackColor = _currentTheme.Trading.BackPnlNegativeColor.ToColor();

        // The Axis up and down colors are read apart from the other Axis entries above. Their
        // order does not matter, since each line sets a separate field.
        _upBackColor = _currentTheme.Axis.UpBackColor.ToColor();
        _upTextColor = _currentTheme.Axis.UpTextColor.ToColor();
        _downBackColor = _currentTheme.Axis.DownBackColor.ToColor();
        _downTextColor = _currentTheme.Axis.DownTextColor.ToColor();
    }

}
