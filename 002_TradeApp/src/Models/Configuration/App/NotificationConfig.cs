using Avalonia.Controls;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SharpHook.Native;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Configuration.App.Enums;

#nullable disable

namespace TradeApp.Models.Configuration.App;

/// <summary>
/// A fresh instance starts with every string null, every flag false, a timeout of 0, an empty
/// listing set and a null kline set. Its working defaults only appear after LoadFromDB, which ends
/// by calling InitDefault.
/// </summary>
internal sealed class NotificationConfig : IDBSettings, IDBData
{
    /// <summary>
    /// Voice name. When it is blank, InitDefault replaces it with the Name of the first entry that
    /// VoiceProvider.GetVoices returns.
    /// </summary>
    private string selectedVoice;
    /// <summary>
    /// Sound name, custom voice text and show flag for chart signal levels. When the show flag's
    /// row is missing or does not parse as a bool, LoadFromDB sets the flag to true.
    /// </summary>
    private string chartSignalLevelsSelectedSound;
    private string chartSignalLevelsCustomVoiceText;
    private bool chartSignalLevelsShowNotification;
    /// <summary>
    /// The same three settings for order-book signal levels, with the same true default for the
    /// show flag.
    /// </summary>
    private string orderBookSignalLevelsSelectedSound;
    private string orderBookSignalLevelsCustomVoiceText;
    private bool orderBookSignalLevelsShowNotification;

    /// <summary>
    /// Alert settings. The flag defaults to true on load, and a blank sound name becomes the
    /// preferred name "Sound 11" when that sound exists.
    /// </summary>
    private string alertSelectedSound;
    private string alertCustomVoiceText;
    private bool isAlertNotificationEnabled;

    /// <summary>
    /// Breaking-alert settings. The flag defaults to true and the preferred sound is "Sound 12".
    /// </summary>
    private string breakingAlertSelectedSound;
    private string breakingAlertCustomVoiceText;
    private bool isBreakingAlertNotificationEnabled;

    /// <summary>
    /// Order execution has two independent flags, one for full and one for partial execution, and
    /// both default to true on load. The preferred sound is "Sound 6".
    /// </summary>
    private string orderExecutionSelectedSound;
    private string orderExecutionCustomVoiceText;
    private bool isOrderExecutionNotificationEnabled;
    private bool isOrderPartialExecutionNotificationEnabled;

    /// <summary>
    /// Order placement settings. The flag defaults to true and the preferred sound is "Sound 5".
    /// </summary>
    private string orderPlacementSelectedSound;
    private string orderPlacementCustomVoiceText;
    private bool isOrderPlacementNotificationEnabled;

    /// <summary>
    /// Order removal settings. The flag defaults to true and the preferred sound is "Sound 9".
    /// </summary>
    private string orderRemovalSelectedSound;
    private string orderRemovalCustomVoiceText;
    private bool isOrderRemovalNotificationEnabled;

    /// <summary>
    /// SL/TP execution settings. The flag defaults to true and the preferred sound is "Sound 6",
    /// the same one order execution prefers.
    /// </summary>
    private string sLTPExecutionSelectedSound;
    private string sLTPExecutionCustomVoiceText;
    private bool isSLTPExecutionNotificationEnabled;

    /// <summary>
    /// Trendline intersection settings. This is the only flag that LoadFromDB defaults to false,
    /// and this slot has no preferred sound, so a blank or remapped name always takes the computed
    /// fallback.
    /// </summary>
    private string diagonalTrendlineIntersectionSelectedSound;
    private string diagonalTrendlineIntersectionCustomVoiceText;
    private bool isDiagonalTrendlineIntersectionNotificationEnabled;

    /// <summary>
    /// Listing sound name and custom voice text. The preferred sound is "Sound 4".
    /// </summary>
    private string listingSelectedSound;
    private string listingCustomVoiceText;

    /// <summary>
    /// Starts as an empty set, so HasListingNotificationTimeFrame and
    /// ToggleListingNotificationTimeFrame work on a fresh instance. LoadFromDB later swaps in a new
    /// set instance.
    /// </summary>
    private HashSet<TimeToListingNotificationTimeFrame> listingNotificationTimeFrames = new HashSet<TimeToListingNotificationTimeFrame>();
    /// <summary>
    /// Two separate listing flags, and both default to true on load. ShowListingNotification is
    /// stored under its own key in SaveToDB.
    /// </summary>
    private bool showListingNotification;
    private bool isListingNotificationEnabled;

    /// <summary>
    /// New-kline settings. The preferred sound is "Sound 10".
    /// </summary>
    private string newChartKlineSelectedSound;
    private string newChartKlineCustomVoiceText;
    /// <summary>
    /// Zero until LoadFromDB runs. After that it is the parsed stored integer or 10, and neither
    /// the setter nor the loader checks its range.
    /// </summary>
    private int newChartKlineNotificationTimeout;
    /// <summary>
    /// Has no initializer, so it stays null until LoadFromDB or Clone assigns it.
    /// HasNewChartKlineNotificationTimeFrame and ToggleNewChartKlineNotificationTimeFrame
    /// dereference it, so they need a loaded instance.
    /// </summary>
    private HashSet<NotificationTimeFrame> newChartKlineNotificationTimeFrames;
    private bool isNewChartKlineNotificationEnabled;

    /// <summary>
    /// Obsolete reconnection settings. LoadFromDB still reads them, but SaveToDB does not write
    /// them and Clone does not copy them.
    /// </summary>
    [Obsolete]
    private string exchangeReconnectionCustomVoiceText;

    [Obsolete]
    private bool isExchangeReconnectNotificationEnabled;

    [Obsolete]
    private string exchangeReconnectionSelectedSound;

    /// <summary>
    /// Does no setup, so field initializers are the only state until LoadFromDB or an object
    /// initializer runs.
    /// </summary>
    [JsonConstructor]
    public NotificationConfig()
    {
    }

    /// <summary>
    /// Raised synchronously from inside setters and set-changing methods, after the new value is
    /// already stored. The sender is this instance and the args carry the changed property's name.
    /// </summary>
    public event EventHandler<PropertyChangedEventArgs> OnPropertyChanged;

    #region Voice

    internal string SelectedVoice
    {
        get => selectedVoice;
        set
        {
            // The static string.Equals compares ordinally and treats two nulls as equal. Assigning
            // the same text, or null over null, therefore returns early and raises no event, and
            // every string property below follows this pattern.
            if (string.Equals(selectedVoice, value)) return;
            selectedVoice = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedVoice)));
        }
    }

    #endregion

    #region Индикатор Сигналы

    internal string ChartSignalLevelsSelectedSound
    {
        get => chartSignalLevelsSelectedSound;
        set
        {
            if (string.Equals(chartSignalLevelsSelectedSound, value)) return;
            chartSignalLevelsSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChartSignalLevelsSelectedSound)));
        }
    }

    internal string ChartSignalLevelsCustomVoiceText
    {
        get => chartSignalLevelsCustomVoiceText;
        set
        {
            if (string.Equals(chartSignalLevelsCustomVoiceText, value)) return;
            chartSignalLevelsCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChartSignalLevelsCustomVoiceText)));
        }
    }

    internal bool ChartSignalLevelsShowNotification
    {
        get => chartSignalLevelsShowNotification;
        set
        {
            // The bool and int properties use the same guard with ==, so setting a flag to its
            // current value is silent.
            if (chartSignalLevelsShowNotification == value) return;
            chartSignalLevelsShowNotification = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChartSignalLevelsShowNotification)));
        }
    }
    #endregion

    #region OrderBook Сигналы
    internal string OrderBookSignalLevelsSelectedSound
    {
        get => orderBookSignalLevelsSelectedSound;
        set
        {
            if (string.Equals(orderBookSignalLevelsSelectedSound, value)) return;
            orderBookSignalLevelsSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderBookSignalLevelsSelectedSound)));
        }
    }

    internal string OrderBookSignalLevelsCustomVoiceText
    {
        get => orderBookSignalLevelsCustomVoiceText;
        set
        {
            if (string.Equals(orderBookSignalLevelsCustomVoiceText, value)) return;
            orderBookSignalLevelsCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(OrderBookSignalLevelsCustomVoiceText)));
        }
    }

    internal bool OrderBookSignalLevelsShowNotification
    {
        get => orderBookSignalLevelsShowNotification;
        set
        {
            if (orderBookSignalLevelsShowNotification == value) return;
            orderBookSignalLevelsShowNotification = value;
            OnPropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(OrderBookSignalLevelsShowNotification)));
        }
    }

    #endregion

    #region Alert

    internal string AlertSelectedSound
    {
        get => alertSelectedSound;
        set
        {
            if (string.Equals(alertSelectedSound, value)) return;
            alertSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlertSelectedSound)));
        }
    }

    internal string AlertCustomVoiceText
    {
        get => alertCustomVoiceText;
        set
        {
            if (string.Equals(alertCustomVoiceText, value)) return;
            alertCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlertCustomVoiceText)));
        }
    }

    internal bool IsAlertNotificationEnabled
    {
        get => isAlertNotificationEnabled;
        set
        {
            if (isAlertNotificationEnabled == value) return;
            isAlertNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAlertNotificationEnabled)));
        }
    }

    #endregion

    #region BreakingAlert

    internal string BreakingAlertSelectedSound
    {
        get => breakingAlertSelectedSound;
        set
        {
            if (string.Equals(breakingAlertSelectedSound, value)) return;
            breakingAlertSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BreakingAlertSelectedSound)));
        }
    }

    internal string BreakingAlertCustomVoiceText
    {
        get => breakingAlertCustomVoiceText;
        set
        {
            if (string.Equals(breakingAlertCustomVoiceText, value)) return;
            breakingAlertCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BreakingAlertCustomVoiceText)));
        }
    }

    internal bool IsBreakingAlertNotificationEnabled
    {
        get => isBreakingAlertNotificationEnabled;
        set
        {
            if (isBreakingAlertNotificationEnabled == value) return;
            isBreakingAlertNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBreakingAlertNotificationEnabled)));
        }
    }

    #endregion

    #region OrderExecution

    internal string OrderExecutionSelectedSound
    {
        get => orderExecutionSelectedSound;
        set
        {
            if (string.Equals(orderExecutionSelectedSound, value)) return;
            orderExecutionSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderExecutionSelectedSound)));
        }
    }

    internal string OrderExecutionCustomVoiceText
    {
        get => orderExecutionCustomVoiceText;
        set
        {
            if (string.Equals(orderExecutionCustomVoiceText, value)) return;
            orderExecutionCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderExecutionCustomVoiceText)));
        }
    }

    internal bool IsOrderExecutionNotificationEnabled
    {
        get => isOrderExecutionNotificationEnabled;
        set
        {
            if (isOrderExecutionNotificationEnabled == value) return;
            isOrderExecutionNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrderExecutionNotificationEnabled)));
        }
    }

    internal bool IsOrderPartialExecutionNotificationEnabled
    {
        get => isOrderPartialExecutionNotificationEnabled;
        set
        {
            if (isOrderPartialExecutionNotificationEnabled == value) return;
            isOrderPartialExecutionNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(IsOrderPartialExecutionNotificationEnabled)));
        }
    }

    #endregion

    #region OrderPlacement

    internal string OrderPlacementSelectedSound
    {
        get => orderPlacementSelectedSound;
        set
        {
            if (string.Equals(orderPlacementSelectedSound, value)) return;
            orderPlacementSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderPlacementSelectedSound)));
        }
    }

    internal string OrderPlacementCustomVoiceText
    {
        get => orderPlacementCustomVoiceText;
        set
        {
            if (string.Equals(orderPlacementCustomVoiceText, value)) return;
            orderPlacementCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderPlacementCustomVoiceText)));
        }
    }

    internal bool IsOrderPlacementNotificationEnabled
    {
        get => isOrderPlacementNotificationEnabled;
        set
        {
            if (isOrderPlacementNotificationEnabled == value) return;
            isOrderPlacementNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrderPlacementNotificationEnabled)));
        }
    }

    #endregion

    #region OrderRemoval

    internal string OrderRemovalSelectedSound
    {
        get => orderRemovalSelectedSound;
        set
        {
            if (string.Equals(orderRemovalSelectedSound, value)) return;
            orderRemovalSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderRemovalSelectedSound)));
        }
    }

    internal string OrderRemovalCustomVoiceText
    {
        get => orderRemovalCustomVoiceText;
        set
        {
            if (string.Equals(orderRemovalCustomVoiceText, value)) return;
            orderRemovalCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderRemovalCustomVoiceText)));
        }
    }

    internal bool IsOrderRemovalNotificationEnabled
    {
        get => isOrderRemovalNotificationEnabled;
        set
        {
            if (isOrderRemovalNotificationEnabled == value) return;
            isOrderRemovalNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrderRemovalNotificationEnabled)));
        }
    }

    #endregion

    #region SLTTPExecution

    internal string SLTPExecutionSelectedSound
    {
        get => sLTPExecutionSelectedSound;
        set
        {
            if (string.Equals(sLTPExecutionSelectedSound, value)) return;
            sLTPExecutionSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SLTPExecutionSelectedSound)));
        }
    }

    internal string SLTPExecutionCustomVoiceText
    {
        get => sLTPExecutionCustomVoiceText;
        set
        {
            if (string.Equals(sLTPExecutionCustomVoiceText, value)) return;
            sLTPExecutionCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SLTPExecutionCustomVoiceText)));
        }
    }

    internal bool IsSLTPExecutionNotificationEnabled
    {
        get => isSLTPExecutionNotificationEnabled;
        set
        {
            if (isSLTPExecutionNotificationEnabled == value) return;
            isSLTPExecutionNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSLTPExecutionNotificationEnabled)));
        }
    }

    #endregion

    #region DiagonalTrendlineIntersection

    internal string DiagonalTrendlineIntersectionSelectedSound
    {
        get => diagonalTrendlineIntersectionSelectedSound;
        set
        {
            if (string.Equals(diagonalTrendlineIntersectionSelectedSound, value)) return;
            diagonalTrendlineIntersectionSelectedSound = value;
            OnPropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(DiagonalTrendlineIntersectionSelectedSound)));
        }
    }

    internal string DiagonalTrendlineIntersectionCustomVoiceText
    {
        get => diagonalTrendlineIntersectionCustomVoiceText;
        set
        {
            if (string.Equals(diagonalTrendlineIntersectionCustomVoiceText, value)) return;
            diagonalTrendlineIntersectionCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(DiagonalTrendlineIntersectionCustomVoiceText)));
        }
    }

    internal bool IsDiagonalTrendlineIntersectionNotificationEnabled
    {
        get => isDiagonalTrendlineIntersectionNotificationEnabled;
        set
        {
            if (isDiagonalTrendlineIntersectionNotificationEnabled == value) return;
            isDiagonalTrendlineIntersectionNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(IsDiagonalTrendlineIntersectionNotificationEnabled)));
        }
    }

    #endregion

    #region TimeToListing

    internal string ListingSelectedSound
    {
        get => listingSelectedSound;
        set
        {
            if (string.Equals(listingSelectedSound, value)) return;
            listingSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListingSelectedSound)));
        }
    }

    internal string ListingCustomVoiceText
    {
        get => listingCustomVoiceText;
        set
        {
            if (string.Equals(listingCustomVoiceText, value)) return;
            listingCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListingCustomVoiceText)));
        }
    }

    /// <summary>
    /// The private setter replaces the whole set without raising an event. Callers outside the
    /// class change the set through ToggleListingNotificationTimeFrame or
    /// SetListingNotificationTimeFrame, which do raise it.
    /// </summary>
    internal HashSet<TimeToListingNotificationTimeFrame> ListingNotificationTimeFrames
    {
        get => listingNotificationTimeFrames;
        private set => listingNotificationTimeFrames = value;
    }

    internal bool ShowListingNotification
    {
        get => showListingNotification;
        set
        {
            if (showListingNotification == value) return;
            showListingNotification = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsListingNotificationEnabled)));
        }
    }

    internal bool IsListingNotificationEnabled
    {
        get => isListingNotificationEnabled;
        set
        {
            if (isListingNotificationEnabled == value) return;
            isListingNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsListingNotificationEnabled)));
        }
    }
    #endregion

    #region NewChartKline

    internal string NewChartKlineSelectedSound
    {
        get => newChartKlineSelectedSound;
        set
        {
            if (string.Equals(newChartKlineSelectedSound, value)) return;
            newChartKlineSelectedSound = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewChartKlineSelectedSound)));
        }
    }

    internal string NewChartKlineCustomVoiceText
    {
        get => newChartKlineCustomVoiceText;
        set
        {
            if (string.Equals(newChartKlineCustomVoiceText, value)) return;
            newChartKlineCustomVoiceText = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewChartKlineCustomVoiceText)));
        }
    }

    /// <summary>
    /// Stored as a plain integer, with no lower or upper bound enforced here.
    /// </summary>
    internal int NewChartKlineNotificationTimeout
    {
        get => newChartKlineNotificationTimeout;
        set
        {
            if (newChartKlineNotificationTimeout == value) return;
            newChartKlineNotificationTimeout = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewChartKlineNotificationTimeout)));
        }
    }

    /// <summary>
    /// Like the listing set, it is replaced silently through the private setter. Elements are
    /// changed through ToggleNewChartKlineNotificationTimeFrame.
    /// </summary>
    internal HashSet<NotificationTimeFrame> NewChartKlineNotificationTimeFrames
    {
        get => newChartKlineNotificationTimeFrames;
        private set => newChartKlineNotificationTimeFrames = value;
    }

    internal bool IsNewChartKlineNotificationEnabled
    {
        get => isNewChartKlineNotificationEnabled;
        set
        {
            if (isNewChartKlineNotificationEnabled == value) return;
            isNewChartKlineNotificationEnabled = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNewChartKlineNotificationEnabled)));
        }
    }
    #endregion

    #region ExchangeReconnect

    /// <summary>
    /// Has a private setter with no equality check and no event. LoadFromDB is the only code here
    /// that writes it.
    /// </summary>
    [Obsolete]
    internal string ExchangeReconnectionCustomVoiceText
    {
        get => exchangeReconnectionCustomVoiceText;
        private set
        {
            exchangeReconnectionCustomVoiceText = value;
        }
    }

    [Obsolete]
    internal bool IsExchangeReconnectNotificationEnabled
    {
        get => isExchangeReconnectNotificationEnabled;
        private set
        {
            isExchangeReconnectNotificationEnabled = value;
        }
    }

    [Obsolete]
    internal string ExchangeReconnectionSelectedSound
    {
        get => exchangeReconnectionSelectedSound;
        private set
        {
            exchangeReconnectionSelectedSound = value;
        }
    }
    #endregion
    /// <summary>
    /// Builds the storage key from the first argument only, and any further arguments are ignored.
    /// Calling it with no arguments throws IndexOutOfRangeException.
    /// </summary>
    public string GetPropertyID(params object[] properties)
    {
        // For example, nameof(AlertSelectedSound) gives the key
        // "NotificationConfig.AlertSelectedSound". Renaming a property therefore changes its key,
        // so rows saved under the old name are no longer found.
        return $"{nameof(NotificationConfig)}.{properties[0]}";
    }

    /// <summary>
    /// Loads every setting by key and then fills blank sound names. Each assignment goes through
    /// the public setter, so subscribers already attached receive one event for every value that
    /// differs from the current one.
    /// </summary>
    public void LoadFromDB(DbContext context)
    {
        // Find looks the row up by primary key and returns null when no row has that key. The
        // ?.Data then yields null, and InitDefault later treats that as blank.
        var SelectedVoiceProp = context.Find<DBSettingItem>(GetPropertyID(nameof(SelectedVoice)));
        SelectedVoice = SelectedVoiceProp?.Data;

        var ChartSignalLevelsSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ChartSignalLevelsSelectedSound)));
        ChartSignalLevelsSelectedSound = ChartSignalLevelsSelectedSoundProp?.Data;

        var ChartSignalLevelsCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ChartSignalLevelsCustomVoiceText)));
        ChartSignalLevelsCustomVoiceText = ChartSignalLevelsCustomVoiceTextProp?.Data;

        var ChartSignalLevelsShowNotificationProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ChartSignalLevelsShowNotification)));
        // Yields true when the row is missing or its text does not parse, and the parsed value
        // otherwise. For example, "False" gives false, while "" or "abc" gives true.
        ChartSignalLevelsShowNotification = ChartSignalLevelsShowNotificationProp == null || !bool.TryParse(ChartSignalLevelsShowNotificationProp.Data, out var v1) || v1;

        var OrderBookSignalLevelsSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderBookSignalLevelsSelectedSound)));
        OrderBookSignalLevelsSelectedSound = OrderBookSignalLevelsSelectedSoundProp?.Data;

        var OrderBookSignalLevelsCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderBookSignalLevelsCustomVoiceText)));
        OrderBookSignalLevelsCustomVoiceText = OrderBookSignalLevelsCustomVoiceTextProp?.Data;

        var OrderBookSignalLevelsShowNotificationProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderBookSignalLevelsShowNotification)));
        OrderBookSignalLevelsShowNotification = OrderBookSignalLevelsShowNotificationProp == null || !bool.TryParse(OrderBookSignalLevelsShowNotificationProp.Data, out var v2) || v2;

        var AlertSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(AlertSelectedSound)));
        AlertSelectedSound = AlertSelectedSoundProp?.Data;

        var AlertCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(AlertCustomVoiceText)));
        AlertCustomVoiceText = AlertCustomVoiceTextProp?.Data;

        var IsAlertNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsAlertNotificationEnabled)));
        // Written as a conditional rather than with || but gives the same result: true for a
        // missing or unparsable row, otherwise the parsed value.
        IsAlertNotificationEnabled = IsAlertNotificationEnabledProp != null && bool.TryParse(IsAlertNotificationEnabledProp.Data, out var v3) ? v3 : true;

        var BreakingAlertSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(BreakingAlertSelectedSound)));
        BreakingAlertSelectedSound = BreakingAlertSelectedSoundProp?.Data;

        var BreakingAlertCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(BreakingAlertCustomVoiceText)));
        BreakingAlertCustomVoiceText = BreakingAlertCustomVoiceTextProp?.Data;

        var IsBreakingAlertNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsBreakingAlertNotificationEnabled)));
        IsBreakingAlertNotificationEnabled = IsBreakingAlertNotificationEnabledProp != null && bool.TryParse(IsBreakingAlertNotificationEnabledProp.Data, out var v4) ? v4 : true;

        var OrderExecutionSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderExecutionSelectedSound)));
        OrderExecutionSelectedSound = OrderExecutionSelectedSoundProp?.Data;

        var OrderExecutionCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderExecutionCustomVoiceText)));
        OrderExecutionCustomVoiceText = OrderExecutionCustomVoiceTextProp?.Data;

        var IsOrderExecutionNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsOrderExecutionNotificationEnabled)));
        IsOrderExecutionNotificationEnabled = IsOrderExecutionNotificationEnabledProp != null && bool.TryParse(IsOrderExecutionNotificationEnabledProp.Data, out var v5) ? v5 : true;

        var IsOrderPartialExecutionNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsOrderPartialExecutionNotificationEnabled)));
        IsOrderPartialExecutionNotificationEnabled = IsOrderPartialExecutionNotificationEnabledProp != null && bool.TryParse(IsOrderPartialExecutionNotificationEnabledProp.Data, out var v6) ? v6 : true;

        var OrderPlacementSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderPlacementSelectedSound)));
        OrderPlacementSelectedSound = OrderPlacementSelectedSoundProp?.Data;

        var OrderPlacementCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderPlacementCustomVoiceText)));
        OrderPlacementCustomVoiceText = OrderPlacementCustomVoiceTextProp?.Data;

        var IsOrderPlacementNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsOrderPlacementNotificationEnabled)));
        IsOrderPlacementNotificationEnabled = IsOrderPlacementNotificationEnabledProp != null && bool.TryParse(IsOrderPlacementNotificationEnabledProp.Data, out var v7) ? v7 : true;

        var OrderRemovalSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderRemovalSelectedSound)));
        OrderRemovalSelectedSound = OrderRemovalSelectedSoundProp?.Data;

        var OrderRemovalCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderRemovalCustomVoiceText)));
        OrderRemovalCustomVoiceText = OrderRemovalCustomVoiceTextProp?.Data;

        var IsOrderRemovalNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsOrderRemovalNotificationEnabled)));
        IsOrderRemovalNotificationEnabled = IsOrderRemovalNotificationEnabledProp != null && bool.TryParse(IsOrderRemovalNotificationEnabledProp.Data, out var v8) ? v8 : true;

        var SLTPExecutionSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(SLTPExecutionSelectedSound)));
        SLTPExecutionSelectedSound = SLTPExecutionSelectedSoundProp?.Data;

        var SLTPExecutionCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(SLTPExecutionCustomVoiceText)));
        SLTPExecutionCustomVoiceText = SLTPExecutionCustomVoiceTextProp?.Data;

        var IsSLTPExecutionNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsSLTPExecutionNotificationEnabled)));
        IsSLTPExecutionNotificationEnabled = IsSLTPExecutionNotificationEnabledProp != null && bool.TryParse(IsSLTPExecutionNotificationEnabledProp.Data, out var v9) ? v9 : true;

        #region ExchangeReconnect

        // The obsolete reconnection values are read here into fields that nothing in this class
        // writes back, because SaveToDB omits them.
        var ExchangeReconnectionSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ExchangeReconnectionSelectedSound)));
        ExchangeReconnectionSelectedSound = ExchangeReconnectionSelectedSoundProp?.Data;

        var ExchangeReconnectionCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ExchangeReconnectionCustomVoiceText)));
        ExchangeReconnectionCustomVoiceText = ExchangeReconnectionCustomVoiceTextProp?.Data;

        var IsExchangeReconnectNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsExchangeReconnectNotificationEnabled)));
        IsExchangeReconnectNotificationEnabled = IsExchangeReconnectNotificationEnabledProp != null && bool.TryParse(IsExchangeReconnectNotificationEnabledProp.Data, out var v10) ? v10 : true;

        #endregion

        #region DiagonalTrendlineIntersection

        var DiagonalTrendlineIntersectionSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(DiagonalTrendlineIntersectionSelectedSound)));
        DiagonalTrendlineIntersectionSelectedSound = DiagonalTrendlineIntersectionSelectedSoundProp?.Data;

        var DiagonalTrendlineIntersectionCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(DiagonalTrendlineIntersectionCustomVoiceText)));
        DiagonalTrendlineIntersectionCustomVoiceText = DiagonalTrendlineIntersectionCustomVoiceTextProp?.Data;

        var IsDiagonalTrendlineIntersectionNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsDiagonalTrendlineIntersectionNotificationEnabled)));
        // Unlike the other enable flags, a missing or unparsable row leaves this one off.
        IsDiagonalTrendlineIntersectionNotificationEnabled = IsDiagonalTrendlineIntersectionNotificationEnabledProp != null && bool.TryParse(IsDiagonalTrendlineIntersectionNotificationEnabledProp.Data, out var v11) ? v11 : false;
        #endregion

        #region TimeToListing

        var ListingSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ListingSelectedSound)));
        ListingSelectedSound = ListingSelectedSoundProp?.Data;

        var ListingCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ListingCustomVoiceText)));
        ListingCustomVoiceText = ListingCustomVoiceTextProp?.Data;

        var ListingNotificationTimeFrameProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ListingNotificationTimeFrames)));
        // When the row is missing, the set starts with only Listing. When the row exists, its text
        // is parsed by FromStringToValues, with an empty array passed as the fallback argument.
        var ListingNotificationTimeFramePropV = ListingNotificationTimeFrameProp != null ? ListingNotificationTimeFrameProp.FromStringToValues<TimeToListingNotificationTimeFrame>(Array.Empty<TimeToListingNotificationTimeFrame>()) : new TimeToListingNotificationTimeFrame[] { TimeToListingNotificationTimeFrame.Listing };
        // Copying into a new HashSet collapses any duplicates. The private setter swaps the
        // instance without raising an event, so any set reference taken before the load no longer
        // tracks this object.
        ListingNotificationTimeFrames = new HashSet<TimeToListingNotificationTimeFrame>(ListingNotificationTimeFramePropV);

        var ShowListingNotificationProp = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowListingNotification)));
        // Same true-by-default pattern as the signal-level show flags.
        ShowListingNotification = ShowListingNotificationProp == null || !bool.TryParse(ShowListingNotificationProp.Data, out var v12) || v12;

        var IsListingNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsListingNotificationEnabled)));
        IsListingNotificationEnabled = IsListingNotificationEnabledProp != null && bool.TryParse(IsListingNotificationEnabledProp.Data, out var v13) ? v13 : true;

        #endregion

        #region NewChartKline

        var NewChartKlineSelectedSoundProp = context.Find<DBSettingItem>(GetPropertyID(nameof(NewChartKlineSelectedSound)));
        NewChartKlineSelectedSound = NewChartKlineSelectedSoundProp?.Data;

        var NewChartKlineCustomVoiceTextProp = context.Find<DBSettingItem>(GetPropertyID(nameof(NewChartKlineCustomVoiceText)));
        NewChartKlineCustomVoiceText = NewChartKlineCustomVoiceTextProp?.Data;

        var NewChartKlineNotificationTimeoutProp = context.Find<DBSettingItem>(GetPropertyID(nameof(NewChartKlineNotificationTimeout)));
        // Parses with the invariant culture to match how SaveToDB writes it. A missing or
        // unparsable value gives 10.
        NewChartKlineNotificationTimeout = NewChartKlineNotificationTimeoutProp != null && int.TryParse(NewChartKlineNotificationTimeoutProp.Data, CultureInfo.InvariantCulture, out var v14) ? v14 : 10;

        var NewChartKlineNotificationTimeFrameProp = context.Find<DBSettingItem>(GetPropertyID(nameof(NewChartKlineNotificationTimeFrames)));
        // When the row is missing, the set starts with only Hour; otherwise the stored text is
        // parsed with an empty fallback array.
        var NewChartKlineNotificationTimeFramePropV = NewChartKlineNotificationTimeFrameProp != null ? NewChartKlineNotificationTimeFrameProp.FromStringToValues<NotificationTimeFrame>(Array.Empty<NotificationTimeFrame>()) : new NotificationTimeFrame[] { NotificationTimeFrame.Hour };
        NewChartKlineNotificationTimeFrames = new HashSet<NotificationTimeFrame>(NewChartKlineNotificationTimeFramePropV);

        var IsNewChartKlineNotificationEnabledProp = context.Find<DBSettingItem>(GetPropertyID(nameof(IsNewChartKlineNotificationEnabled)));
        IsNewChartKlineNotificationEnabled = IsNewChartKlineNotificationEnabledProp != null && bool.TryParse(IsNewChartKlineNotificationEnabledProp.Data, out var v15) ? v15 : true;
        #endregion

        // Has to run last. SaveToDB writes null sound names as empty strings, and after reloading
        // those empty strings count as blank, so this call puts them back onto preferred or
        // fallback sounds.
        InitDefault();
    }

    /// <summary>
    /// Only stages rows. AddRange starts tracking a new DBSettingItem per property in the Added
    /// state, and nothing is written until the caller runs SaveChanges on the context.
    /// </summary>
    public void SaveToDB(DbContext context)
    {
        // Null strings are stored as empty strings. Bools use ToString, which gives "True" or
        // "False", and bool.TryParse reads these back without regard to case. Sets go through
        // DBSettingItemBase.ToString, and the timeout uses the invariant culture, so LoadFromDB
        // can parse every value it reads.
        context.AddRange(new DBSettingItem(GetPropertyID(nameof(SelectedVoice)), SelectedVoice ?? string.Empty),

        new DBSettingItem(GetPropertyID(nameof(ChartSignalLevelsSelectedSound)), ChartSignalLevelsSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(ChartSignalLevelsCustomVoiceText)), ChartSignalLevelsCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(ChartSignalLevelsShowNotification)), ChartSignalLevelsShowNotification.ToString()),

        new DBSettingItem(GetPropertyID(nameof(OrderBookSignalLevelsSelectedSound)), OrderBookSignalLevelsSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(OrderBookSignalLevelsCustomVoiceText)), OrderBookSignalLevelsCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(OrderBookSignalLevelsShowNotification)), OrderBookSignalLevelsShowNotification.ToString()),

        new DBSettingItem(GetPropertyID(nameof(AlertSelectedSound)), AlertSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(AlertCustomVoiceText)), AlertCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(IsAlertNotificationEnabled)), IsAlertNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(BreakingAlertSelectedSound)), BreakingAlertSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(BreakingAlertCustomVoiceText)), BreakingAlertCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(IsBreakingAlertNotificationEnabled)), IsBreakingAlertNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(OrderExecutionSelectedSound)), OrderExecutionSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(OrderExecutionCustomVoiceText)), OrderExecutionCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(IsOrderExecutionNotificationEnabled)), IsOrderExecutionNotificationEnabled.ToString()),
        new DBSettingItem(GetPropertyID(nameof(IsOrderPartialExecutionNotificationEnabled)), IsOrderPartialExecutionNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(OrderPlacementSelectedSound)), OrderPlacementSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(OrderPlacementCustomVoiceText)), OrderPlacementCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(IsOrderPlacementNotificationEnabled)), IsOrderPlacementNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(OrderRemovalSelectedSound)), OrderRemovalSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(OrderRemovalCustomVoiceText)), OrderRemovalCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(IsOrderRemovalNotificationEnabled)), IsOrderRemovalNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(SLTPExecutionSelectedSound)), SLTPExecutionSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(SLTPExecutionCustomVoiceText)), SLTPExecutionCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(IsSLTPExecutionNotificationEnabled)), IsSLTPExecutionNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(DiagonalTrendlineIntersectionSelectedSound)), DiagonalTrendlineIntersectionSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(DiagonalTrendlineIntersectionCustomVoiceText)), DiagonalTrendlineIntersectionCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(IsDiagonalTrendlineIntersectionNotificationEnabled)), IsDiagonalTrendlineIntersectionNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(ListingSelectedSound)), ListingSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(ListingCustomVoiceText)), ListingCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(ListingNotificationTimeFrames)), DBSettingItemBase.ToString(ListingNotificationTimeFrames)),
        new DBSettingItem(GetPropertyID(nameof(IsListingNotificationEnabled)), IsListingNotificationEnabled.ToString()),

        new DBSettingItem(GetPropertyID(nameof(ShowListingNotification)), ShowListingNotification.ToString()),

        new DBSettingItem(GetPropertyID(nameof(NewChartKlineSelectedSound)), NewChartKlineSelectedSound ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(NewChartKlineCustomVoiceText)), NewChartKlineCustomVoiceText ?? string.Empty),
        new DBSettingItem(GetPropertyID(nameof(NewChartKlineNotificationTimeout)), NewChartKlineNotificationTimeout.ToString(CultureInfo.InvariantCulture)),
        new DBSettingItem(GetPropertyID(nameof(NewChartKlineNotificationTimeFrames)), DBSettingItemBase.ToString(NewChartKlineNotificationTimeFrames)),
        new DBSettingItem(GetPropertyID(nameof(IsNewChartKlineNotificationEnabled)), IsNewChartKlineNotificationEnabled.ToString()));
    }

    #region NewChartKlineNotificationTimeFrame

    /// <summary>
    /// Adds the time frame when absent and removes it when present, so calling this twice restores
    /// the original set. It needs the set to be non-null, meaning LoadFromDB has run.
    /// </summary>
    public void ToggleNewChartKlineNotificationTimeFrame(NotificationTimeFrame timeFrame)
    {
        if (!HasNewChartKlineNotificationTimeFrame(timeFrame))
        {
            NewChartKlineNotificationTimeFrames.Add(timeFrame);
        }
        else
        {
            NewChartKlineNotificationTimeFrames.Remove(timeFrame);
        }

        // The set is changed in place, so this event, carrying the set's property name, is the
        // only signal subscribers get.
        OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewChartKlineNotificationTimeFrames)));
    }

    #endregion

    #region ToListingNotificationTimeFrame

    /// <summary>
    /// Reads the field directly, so it sees whichever set instance is current, including the one
    /// LoadFromDB installed.
    /// </summary>
    public bool HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame timeFrame)
    {
        return listingNotificationTimeFrames.Contains(timeFrame);
    }

    /// <summary>
    /// Toggles one listing time frame and then keeps the ListingNotificationOffset table in
    /// ConfigManager in step with the whole set.
    /// </summary>
    public void ToggleListingNotificationTimeFrame(TimeToListingNotificationTimeFrame timeFrame)
    {
        if (!HasListingNotificationTimeFrame(timeFrame))
        {
            listingNotificationTimeFrames.Add(timeFrame);
        }
        else
        {
            listingNotificationTimeFrames.Remove(timeFrame);
        }

        #region ListingNotificationOffset

        // The table is cleared and rebuilt from every entry in the set rather than patched. For
        // example, with {Hour, Listing} after a toggle, it ends up holding Minutes60 and
        // OnListing, in the HashSet's enumeration order.
        ConfigManager.Tables.ListingNotificationOffset.Clear();

        foreach (TimeToListingNotificationTimeFrame j in listingNotificationTimeFrames)
        {
            ConfigManager.Tables.ListingNotificationOffset.Add(ToListingNotificationOffset(j));
        }

        #endregion

        OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListingNotificationTimeFrames)));
    }

    /// <summary>
    /// Maps each time frame to its offset. Hour gives Minutes60, FifteenMinutes gives Minutes15,
    /// FiveMinutes gives Minutes5, Listing gives OnListing, and any other value also falls to
    /// Minutes60.
    /// </summary>
    internal static ListingNotificationOffset ToListingNotificationOffset(TimeToListingNotificationTimeFrame timeFrame) => timeFrame switch
    {
        TimeToListingNotificationTimeFrame.Hour => ListingNotificationOffset.Minutes60,
        TimeToListingNotificationTimeFrame.FifteenMinutes => ListingNotificationOffset.Minutes15,
        TimeToListingNotificationTimeFrame.FiveMinutes => ListingNotificationOffset.Minutes5,
        TimeToListingNotificationTimeFrame.Listing => ListingNotificationOffset.OnListing,
        _ => ListingNotificationOffset.Minutes60
    };

    #endregion

    /// <summary>
    /// Throws NullReferenceException if LoadFromDB has not yet assigned the kline set.
    /// </summary>
    public bool HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame timeFrame)
    {
        return newChartKlineNotificationTimeFrames.Contains(timeFrame);
    }

    /// <summary>
    /// Moves every sound slot that names the given sound onto another one: the slot's preferred
    /// name if it is still listed, otherwise the shortest-named non-system sound. Voice and custom
    /// voice text are not touched.
    /// </summary>
    public void RemapDeletedSound(string deletedSoundName)
    {
        // A null or empty name matches nothing worth remapping, so the method returns without
        // querying the provider.
        if (string.IsNullOrEmpty(deletedSoundName))
            return;

        // The preferred name is used only if this list still contains it, and the fallback is
        // taken from the same list.
        SoundInfo[] remaining = ProgramCore.SoundsProvider.GetSounds();

        // With no sounds at all, every slot keeps its current name, even the one that matches the
        // deleted sound.
        if (remaining.Length == 0)
            return;

        // Names are compared with string's default equality, which is ordinal, just like the slot
        // comparisons below.
        HashSet<string> remainingNames = [.. remaining.Select(s => s.Name)];

        // Фоллбэк: пользовательский звук с минимальным именем по длине → целочисленно-наименьший
        string fallback = remaining
            .Where(s => !s.IsSystem)
            .OrderBy(s => s.Name.Length)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .FirstOrDefault()?.Name;

        // The fallback prefers the shortest name and breaks ties ordinally. For example,
        // non-system sounds "Sound 10", "Sound 9" and "Beep" give "Beep", and without "Beep" they
        // give "Sound 9" (7 characters) over "Sound 10" (8). If every remaining sound is a system
        // sound, the fallback is null and a matching slot without its preferred sound becomes
        // null.
        if (string.Equals(ChartSignalLevelsSelectedSound, deletedSoundName, StringComparison.Ordinal))
            ChartSignalLevelsSelectedSound = remainingNames.Contains("Sound 7") ? "Sound 7" : fallback;

        if (string.Equals(OrderBookSignalLevelsSelectedSound, deletedSoundName, StringComparison.Ordinal))
            OrderBookSignalLevelsSelectedSound = remainingNames.Contains("Sound 7") ? "Sound 7" : fallback;

        if (string.Equals(AlertSelectedSound, deletedSoundName, StringComparison.Ordinal))
            AlertSelectedSound = remainingNames.Contains("Sound 11") ? "Sound 11" : fallback;

        if (string.Equals(BreakingAlertSelectedSound, deletedSoundName, StringComparison.Ordinal))
            BreakingAlertSelectedSound = remainingNames.Contains("Sound 12") ? "Sound 12" : fallback;

        if (string.Equals(OrderExecutionSelectedSound, deletedSoundName, StringComparison.Ordinal))
            OrderExecutionSelectedSound = remainingNames.Contains("Sound 6") ? "Sound 6" : fallback;

        if (string.Equals(OrderPlacementSelectedSound, deletedSoundName, StringComparison.Ordinal))
            OrderPlacementSelectedSound = remainingNames.Contains("Sound 5") ? "Sound 5" : fallback;

        if (string.Equals(OrderRemovalSelectedSound, deletedSoundName, StringComparison.Ordinal))
            OrderRemovalSelectedSound = remainingNames.Contains("Sound 9") ? "Sound 9" : fallback;

        if (string.Equals(SLTPExecutionSelectedSound, deletedSoundName, StringComparison.Ordinal))
            SLTPExecutionSelectedSound = remainingNames.Contains("Sound 6") ? "Sound 6" : fallback;

        if (string.Equals(ListingSelectedSound, deletedSoundName, StringComparison.Ordinal))
            ListingSelectedSound = remainingNames.Contains("Sound 4") ? "Sound 4" : fallback;

        if (string.Equals(NewChartKlineSelectedSound, deletedSoundName, StringComparison.Ordinal))
            NewChartKlineSelectedSound = remainingNames.Contains("Sound 10") ? "Sound 10" : fallback;

        // This slot has no preferred sound, so a match always takes the fallback, which may be
        // null.
        if (string.Equals(DiagonalTrendlineIntersectionSelectedSound, deletedSoundName, StringComparison.Ordinal))
            DiagonalTrendlineIntersectionSelectedSound = fallback;
    }

    /// <summary>
    /// Fills only blank slots (null, empty or whitespace) and keeps any non-blank name, even one
    /// that the sound provider no longer lists. That check is left to RemapDeletedSound.
    /// </summary>
    public void InitDefault()
    {

        if (string.IsNullOrWhiteSpace(SelectedVoice))
        {
            // Runs only when the voice name is blank. It takes the Name of the first voice that
            // VoiceProvider.GetVoices returns.
            SelectedVoice = VoiceProvider.GetVoices().FirstOrDefault().Name;
        }

        SoundInfo[] allSounds = ProgramCore.SoundsProvider.GetSounds();
        // Unlike RemapDeletedSound, this does not return early on an empty list. In that case the
        // preferred names are all missing and the fallback is null, so blank slots are set to
        // null.
        HashSet<string> soundNames = allSounds.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);

        // Находим минимальный звук для фоллбэка
        string fallbackMinSoundName = allSounds
            .Where(s => !s.IsSystem)
            .OrderBy(s => s.Name.Length)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .FirstOrDefault()?.Name;

        // Each slot below gets its preferred name when that sound exists and the shared fallback
        // otherwise. For example, with only "Sound 7" and a user sound "A" listed, a blank chart
        // slot gets "Sound 7" and a blank alert slot gets "A".
        if (string.IsNullOrWhiteSpace(ChartSignalLevelsSelectedSound))
            ChartSignalLevelsSelectedSound = soundNames.Contains("Sound 7") ? "Sound 7" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(OrderBookSignalLevelsSelectedSound))
            OrderBookSignalLevelsSelectedSound = soundNames.Contains("Sound 7") ? "Sound 7" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(AlertSelectedSound))
            AlertSelectedSound = soundNames.Contains("Sound 11") ? "Sound 11" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(BreakingAlertSelectedSound))
            BreakingAlertSelectedSound = soundNames.Contains("Sound 12") ? "Sound 12" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(OrderExecutionSelectedSound))
            OrderExecutionSelectedSound = soundNames.Contains("Sound 6") ? "Sound 6" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(OrderPlacementSelectedSound))
            OrderPlacementSelectedSound = soundNames.Contains("Sound 5") ? "Sound 5" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(OrderRemovalSelectedSound))
            OrderRemovalSelectedSound = soundNames.Contains("Sound 9") ? "Sound 9" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(SLTPExecutionSelectedSound))
            SLTPExecutionSelectedSound = soundNames.Contains("Sound 6") ? "Sound 6" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(ListingSelectedSound))
            ListingSelectedSound = soundNames.Contains("Sound 4") ? "Sound 4" : fallbackMinSoundName;

        if (string.IsNullOrWhiteSpace(NewChartKlineSelectedSound))
            NewChartKlineSelectedSound = soundNames.Contains("Sound 10") ? "Sound 10" : fallbackMinSoundName;

        // The same preferred-less rule as in RemapDeletedSound: a blank trendline slot always gets
        // the fallback.
        if (string.IsNullOrWhiteSpace(DiagonalTrendlineIntersectionSelectedSound))
            DiagonalTrendlineIntersectionSelectedSound = fallbackMinSoundName;
    }

    /// <summary>
    /// Copies every saved setting into a new instance. The two HashSet properties are assigned by
    /// reference, so the copy and the original share the same set objects and a toggle on either
    /// one shows in both.
    /// </summary>
    public NotificationConfig Clone()
    {
        // The new object has no OnPropertyChanged subscribers yet, so the setters in the
        // initializer raise nothing. The obsolete reconnection fields are not copied, and
        // InitDefault is not called.
        return new NotificationConfig
        {
            SelectedVoice = SelectedVoice,
            ChartSignalLevelsSelectedSound = ChartSignalLevelsSelectedSound,
            ChartSignalLevelsCustomVoiceText = ChartSignalLevelsCustomVoiceText,
            ChartSignalLevelsShowNotification = ChartSignalLevelsShowNotification,
            OrderBookSignalLevelsSelectedSound = OrderBookSignalLevelsSelectedSound,
            OrderBookSignalLevelsCustomVoiceText = OrderBookSignalLevelsCustomVoiceText,
            OrderBookSignalLevelsShowNotification = OrderBookSignalLevelsShowNotification,
            AlertSelectedSound = AlertSelectedSound,
            AlertCustomVoiceText = AlertCustomVoiceText,
            IsAlertNotificationEnabled = IsAlertNotificationEnabled,
            BreakingAlertSelectedSound = BreakingAlertSelectedSound,
            BreakingAlertCustomVoiceText = BreakingAlertCustomVoiceText,
            IsBreakingAlertNotificationEnabled = IsBreakingAlertNotificationEnabled,
            OrderExecutionSelectedSound = OrderExecutionSelectedSound,
            OrderExecutionCustomVoiceText = OrderExecutionCustomVoiceText,
            IsOrderExecutionNotificationEnabled = IsOrderExecutionNotificationEnabled,
            IsOrderPartialExecutionNotificationEnabled = IsOrderPartialExecutionNotificationEnabled,
            OrderPlacementSelectedSound = OrderPlacementSelectedSound,
            OrderPlacementCustomVoiceText = OrderPlacementCustomVoiceText,
            IsOrderPlacementNotificationEnabled = IsOrderPlacementNotificationEnabled,
            OrderRemovalSelectedSound = OrderRemovalSelectedSound,
            OrderRemovalCustomVoiceText = OrderRemovalCustomVoiceText,
            IsOrderRemovalNotificationEnabled = IsOrderRemovalNotificationEnabled,
            SLTPExecutionSelectedSound = SLTPExecutionSelectedSound,
            SLTPExecutionCustomVoiceText = SLTPExecutionCustomVoiceText,
            IsSLTPExecutionNotificationEnabled = IsSLTPExecutionNotificationEnabled,
            DiagonalTrendlineIntersectionSelectedSound = DiagonalTrendlineIntersectionSelectedSound,
            DiagonalTrendlineIntersectionCustomVoiceText = DiagonalTrendlineIntersectionCustomVoiceText,
            IsDiagonalTrendlineIntersectionNotificationEnabled = IsDiagonalTrendlineIntersectionNotificationEnabled,
            ListingSelectedSound = ListingSelectedSound,
            ListingCustomVoiceText = ListingCustomVoiceText,
            ListingNotificationTimeFrames = ListingNotificationTimeFrames,
            ShowListingNotification = ShowListingNotification,
            IsListingNotificationEnabled = IsListingNotificationEnabled,
            NewChartKlineSelectedSound = NewChartKlineSelectedSound,
            NewChartKlineCustomVoiceText = NewChartKlineCustomVoiceText,
            NewChartKlineNotificationTimeout = NewChartKlineNotificationTimeout,
            NewChartKlineNotificationTimeFrames = NewChartKlineNotificationTimeFrames,
            IsNewChartKlineNotificationEnabled = IsNewChartKlineNotificationEnabled
        };
    }

    /// <summary>
    /// Rebuilds the listing set in place from a sequence of offsets. This is the reverse of
    /// ToListingNotificationOffset and does not touch the ConfigManager table.
    /// </summary>
    public void SetListingNotificationTimeFrame(IEnumerable<ListingNotificationOffset> listingNotificationOffset)
    {
        // Clears the current set instance rather than replacing it. Anyone holding this set,
        // including a clone made by Clone, sees the new contents.
        listingNotificationTimeFrames.Clear();

        foreach (ListingNotificationOffset j in listingNotificationOffset)
        {
            // Minutes5 maps to FiveMinutes, Minutes15 to FifteenMinutes and OnListing to Listing,
            // and every other offset, Minutes60 included, maps to Hour. For example, [Minutes60,
            // Minutes60, OnListing] leaves {Hour, Listing}, because the set collapses duplicates.
            TimeToListingNotificationTimeFrame TimeToListingNotificationTimeFrame = j switch
            {
                ListingNotificationOffset.Minutes5 => TimeToListingNotificationTimeFrame.FiveMinutes,
                ListingNotificationOffset.Minutes15 => TimeToListingNotificationTimeFrame.FifteenMinutes,
                ListingNotificationOffset.OnListing => TimeToListingNotificationTimeFrame.Listing,
                _ => TimeToListingNotificationTimeFrame.Hour
            };

            listingNotificationTimeFrames.Add(TimeToListingNotificationTimeFrame);
        }

        // Raised once after the whole rebuild, even when the input is empty and the set ends up
        // empty.
        OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListingNotificationTimeFrames)));
    }
}
