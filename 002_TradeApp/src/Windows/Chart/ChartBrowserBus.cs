using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Braroro;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;
using DashStyle = TradeApp.Core.Enums.DashStyle;
using ExchangeType = Braroro.Enums.ExchangeType;
using SymbolType = Braroro.Enums.SymbolType;
using Timer = System.Timers.Timer;

namespace TradeApp.Windows.Chart
{
    public sealed class ChartBrowserBus
    {
        internal const int TradesLimit = 5000;

        private static readonly NumberFormatInfo Provider = new()
        {
            NumberDecimalSeparator = "."
        };

        private static readonly Dictionary<string, Key> KeyNameLookup = new(StringComparer.Ordinal)
        {
            { "ESCAPE", Key.Escape },
            { "F1", Key.F1 },
            { "F2", Key.F2 },
            { "F3", Key.F3 },
            { "F4", Key.F4 },
            { "F5", Key.F5 },
            { "F6", Key.F6 },
            { "F7", Key.F7 },
            { "F8", Key.F8 },
            { "F9", Key.F9 },
            { "F10", Key.F10 },
            { "F11", Key.F11 },
            { "F12", Key.F12 },
            { "F13", Key.F13 },
            { "F14", Key.F14 },
            { "F15", Key.F15 },
            { "F16", Key.F16 },
            { "F17", Key.F17 },
            { "F18", Key.F18 },
            { "F19", Key.F19 },
            { "F20", Key.F20 },
            { "BACKQUOTE", Key.OemTilde },
            { "UNDEFINED", Key.None },
            { "DIGIT0", Key.D0 },
            { "DIGIT1", Key.D1 },
            { "DIGIT2", Key.D2 },
            { "DIGIT3", Key.D3 },
            { "DIGIT4", Key.D4 },
            { "DIGIT5", Key.D5 },
            { "DIGIT6", Key.D6 },
            { "DIGIT7", Key.D7 },
            { "DIGIT8", Key.D8 },
            { "DIGIT9", Key.D9 },
            { "MINUS", Key.Subtract },
            { "EQUAL", Key.Add },
            { "BACKSPACE", Key.Back },
            { "TAB", Key.Tab },
            { "BRACKETLEFT", Key.Oem4 },
            { "BRACKETRIGHT", Key.Oem6 },
            { "BACKSLASH", Key.Oem5 },
            { "CAPSLOCK", Key.CapsLock },
            { "KEYA", Key.A },
            { "KEYB", Key.B },
            { "KEYC", Key.C },
            { "KEYD", Key.D },
            { "KEYE", Key.E },
            { "KEYF", Key.F },
            { "KEYG", Key.G },
            { "KEYH", Key.H },
            { "KEYI", Key.I },
            { "KEYJ", Key.J },
            { "KEYK", Key.K },
            { "KEYL", Key.L },
            { "KEYM", Key.M },
            { "KEYN", Key.N },
            { "KEYO", Key.O },
            { "KEYP", Key.P },
            { "KEYQ", Key.Q },
            { "KEYR", Key.R },
            { "KEYS", Key.S },
            { "KEYT", Key.T },
            { "KEYU", Key.U },
            { "KEYV", Key.V },
            { "KEYW", Key.W },
            { "KEYX", Key.X },
            { "KEYY", Key.Y },
            { "KEYZ", Key.Z },
            { "SEMICOLON", Key.Oem1 },
            { "QUOTE", Key.Oem7 },
            { "ENTER", Key.Enter },
            { "COMMA", Key.OemComma },
            { "PERIOD", Key.OemPeriod },
            { "SLASH", Key.Divide },
            { "SHIFTLEFT", Key.LeftShift },
            { "SHIFTRIGHT", Key.RightShift },
            { "ALTLEFT", Key.LeftAlt },
            { "ALTRIGHT", Key.RightAlt },
            { "CONTROLLEFT", Key.LeftCtrl },
            { "CONTROLRIGHT", Key.RightCtrl },
            { "SPACE", Key.Space },
            { "METALEFT", Key.LWin },
            { "CONTEXTMENU", Key.Apps },
            { "ARROWLEFT", Key.Left },
            { "ARROWRIGHT", Key.Right },
            { "ARROWUP", Key.Up },
            { "ARROWDOWN", Key.Down },
            { "DELETE", Key.Delete },
            { "INSERT", Key.Insert },
            { "HOME", Key.Home },
            { "END", Key.End },
            { "PAGEUP", Key.PageUp },
            { "PAGEDOWN", Key.PageDown },
            { "PRINTSCREEN", Key.PrintScreen },
            { "SCROLLLOCK", Key.Scroll },
            { "PAUSE", Key.Pause },
            { "NUMLOCK", Key.NumLock },
            { "NUMPADDIVIDE", Key.Divide },
            { "NUMPADMULTIPLY", Key.Multiply },
            { "NUMPADSUBTRACT", Key.Subtract },
            { "NUMPAD1", Key.NumPad1 },
            { "NUMPAD2", Key.NumPad2 },
            { "NUMPAD3", Key.NumPad3 },
            { "NUMPAD4", Key.NumPad4 },
            { "NUMPAD5", Key.NumPad5 },
            { "NUMPAD6", Key.NumPad6 },
            { "NUMPAD7", Key.NumPad7 },
            { "NUMPAD8", Key.NumPad8 },
            { "NUMPAD9", Key.NumPad9 },
            { "NUMPAD0", Key.NumPad0 },
            { "NUMPADADD", Key.Add },
            { "NUMPADENTER", Key.Enter },
            { "NUMPADDECIMAL", Key.Decimal }
        };

        private static readonly DeferredExecutor SettingsSaver = new(2000);
        private static readonly (ExchangeType Exchange, string Name)[] ExchangeNameOrdered = Enum.GetValues<ExchangeType>()
            .Select(e => (Exchange: e, Name: e.ToString()))
            .OrderByDescending(x => x.Name.Length)
            .ToArray();
        private static int StickerSize = 18;
        private static TradingViewConfiguration _configuration;

        private readonly ChartViewModel _viewModel;
        private readonly ChartOpenInterestBridge _openInterestBridge;

        private readonly ConcurrentDictionary<int, TVProperties> _hashToProps = [];
        private readonly Lock _realtimeBarLock = new();
        private readonly ReaderWriterLockSlim _tradesLock = new();

        private bool _isChangingLevelType;
        private long _maxOpenTime;
        private Kline _lastRealKline;
        private Kline _firstRealtimeKline;
        private bool _hasSeveralTimes;
        private bool _drawingsUpdated;
        private Timer _realtimeBarTimer;
        private long _lastRealtimeBarTimeSeconds;
        private Dictionary<TradeKey, TVProperties> _lastTrades = new();
        private Queue<TradeKey> _orderedTradesKeys = new();
        private bool _isFirstTimeTakeScreen;
        private TradingViewKLineIntervalType? _lastFrame;
        private Symbol _lastSymbol;
        private bool _checkIntervalFirstTime;
        private long _oldestLoadedKlineTime;
        private bool _isDisposed;

        private bool _disabledOverridesUpdate;
        public bool DisabledOverridesUpdate
        {
            get => _disabledOverridesUpdate;
            set => _disabledOverridesUpdate = value;
        }

        private bool _hasLoaded;
        public bool LoadedData
        {
            get => _hasLoaded;
            set => _hasLoaded = value;
        }

        private bool _blockHotKeys;
        public bool BlockHotKeys
        {
            get => _blockHotKeys;
            set => _blockHotKeys = value;
        }

        private bool HasSeveralBars
        {
            get => _hasSeveralTimes;
            set
            {
                _hasSeveralTimes = value;
                if (_hasSeveralTimes)
                {
                    _viewModel.ChartBrowser?.ExecuteJavaScript("window.needUpdateDrawings?.()");
                    return;
                }

                _drawingsUpdated = false;
            }
        }

        internal ChartBrowserBus(ChartViewModel viewModel)
        {
            _viewModel = viewModel;
            _openInterestBridge = new ChartOpenInterestBridge(viewModel);
        }

        public static Task<object> AsyncCallNativeMethod(Func<object> nativeMethod)
        {
            return Task.Run(() =>
            {
                object result = nativeMethod();
                if (result is Task task)
                {
                    return task.GetType().IsGenericType ? ((dynamic)task).Result : task;
                }

                return result;
            });
        }

        public TradingViewSettings GetSettings()
        {
            TradingViewSettings settings = new()
            {
                LoadedLayout = CheckChartLayoutIsValidJson(_viewModel.RestoredSettings?.Layout),
                Symbol = _viewModel.UsedSymbol == null ? string.Empty : _viewModel.UsedSymbol.Exchange + _viewModel.UsedSymbol.Title,
                MainPanelVisibility = _viewModel.MainPanelVisibility,
                TimeFrame = ((TradingViewKLineIntervalType)(_viewModel.UsedTimeFrame ?? KlineIntervalType.OneMinute)).GetDescription()
            };

            settings.Theme = ProgramCore.ConfigManager.General.ChartTheme == ChartThemeType.Dark ? "dark" : "light";
            settings.Lang = ProgramCore.Localizer.Language.Substring(0, 2);
            settings.StorageSettings = ProgramCore.ConfigManager.Chart.TradingViewSettings;
            settings.Timezone = ProgramCore.ConfigManager.General.TimeZone.GetDescription();
            settings.Connected = _viewModel.UsedSymbol?.Owner != null && _viewModel.UsedSymbol.Owner.Status == ConnectionStatus.Connected;
            settings.NeedAutoSave = ProgramCore.IsMacOS;
            settings.ChartType = ProgramCore.ConfigManager.Chart.ChartType;
            settings.OiShowWicks = OpenInterestSettings.ShowWicks;
            settings.OiShowOnSeconds = OpenInterestSettings.ShowOnSeconds;
            settings.OiShowArea = OpenInterestSettings.ShowAreaOnTradingView;
            return settings;
        }

        public void ClearOvverides()
        {
            ProgramCore.ConfigManager.Chart.TradingViewOverrides.Clear();
        }

        public void DrawingsUpdated()
        {
            _drawingsUpdated = true;
        }

        public void OverrideChanged(string key, string settingVal)
        {
            if (_viewModel == null)
            {
                return;
            }

            if (key == null)
            {
                return;
            }

            if (!ProgramCore.ConfigManager.Chart.TradingViewOverrides.TryGetValue(key, out string existingValue))
            {
                ProgramCore.ConfigManager.Chart.TradingViewOverrides.Add(key, settingVal);
                SettingsSaver.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
            }
            else
            {
                if (string.Equals(existingValue, settingVal, StringComparison.Ordinal))
                {
                    return;
                }

                ProgramCore.ConfigManager.Chart.TradingViewOverrides[key] = settingVal;
                SettingsSaver.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
            }

            if (DisabledOverridesUpdate)
            {
                return;
            }

            ProgramCore.BusService.SendMessage(_viewModel, typeof(ChartViewModel), new OverrideMessage(key, settingVal));
        }

        public void ApplyOverride(string key, string value)
        {
            _viewModel?.ChartBrowser?.ExecuteJavaScript($"window.applyOverrides('{key}', '{value}')");
        }

        public List<KeyValuePair<string, string>> GetAllOverrides()
        {
            return ProgramCore.ConfigManager.Chart.TradingViewOverrides.ToList();
        }

        public void SettingsChanged(int chartType, Dictionary<string, object> settings)
        {
            if (_viewModel == null)
            {
                return;
            }

            SeriesSettings newSettings = new() { ChartType = chartType };
            foreach (KeyValuePair<string, object> setting in settings)
            {
                newSettings.Values.Add(setting.Key, setting.Value);
            }

            if (!ProgramCore.ConfigManager.Chart.SeriesSettings.TryGetValue(chartType, out SeriesSettings existingSettings))
            {
                ProgramCore.ConfigManager.Chart.SeriesSettings.TryAdd(chartType, newSettings);
                SettingsSaver.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
                ProgramCore.BusService.SendMessage(_viewModel, typeof(ChartViewModel), newSettings);
                return;
            }

            if (!newSettings.IsEquals(existingSettings))
            {
                ProgramCore.ConfigManager.Chart.SeriesSettings[chartType] = newSettings;
                SettingsSaver.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
                ProgramCore.BusService.SendMessage(_viewModel, typeof(ChartViewModel), newSettings);
            }
        }

        public void ApplyCandleStyle(SeriesSettings settings)
        {
            _viewModel?.ChartBrowser?.ExecuteJavaScript("window.updateCandleSettings()");
        }

        public string GetOiStyle()
        {
            return ProgramCore.ConfigManager.Chart.TradingViewOiStyle;
        }

        public void OiStyleChanged(string style)
        {
            if (_viewModel == null || string.IsNullOrEmpty(style) || string.Equals(ProgramCore.ConfigManager.Chart.TradingViewOiStyle, style, StringComparison.Ordinal))
            {
                return;
            }

            ProgramCore.ConfigManager.Chart.TradingViewOiStyle = style;
            SettingsSaver.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
            ProgramCore.BusService.SendMessage(_viewModel, typeof(ChartViewModel), new OiStyleMessage(style));
        }

        public string GetOiMeasure(string exchange)
        {
            return Enum.TryParse<ExchangeType>(exchange, out ExchangeType exchangeType) &&
                OpenInterestSettings.GetExchangeMeasure(exchangeType) is { } measure
                ? measure.ToString()
                : string.Empty;
        }

        public void OiMeasureChanged(string exchange, string measure)
        {
            if (Enum.TryParse(exchange, out ExchangeType exchangeType) &&
                Enum.TryParse(measure, out Braroro.Enums.Measure switchedMeasure))
            {
                OpenInterestSettings.SaveExchangeMeasure(exchangeType, switchedMeasure);
            }
        }

        public void ApplyOiStyle()
        {
            _viewModel?.ChartBrowser?.ExecuteJavaScript("window.applyOiStyles?.()");
        }

        public void UpdateNavigationVisibility(string value)
        {
            if (string.Equals(ProgramCore.ConfigManager.Chart.NavigationVisibility, value, StringComparison.Ordinal))
            {
                return;
            }

            ProgramCore.ConfigManager.Chart.NavigationVisibility = value;

            foreach (ChartViewModel chart in ProgramCore.DockingManager.GetCharts().Where(a => a != _viewModel).ToArray())
            {
                chart.SetNavigationVisibility(value);
            }
        }

        public string GetNavigationVisibility()
        {
            return ProgramCore.ConfigManager.Chart.NavigationVisibility;
        }

        public void SetChartType(int chartType)
        {
            ProgramCore.ConfigManager.Chart.ChartType = chartType;
            ProgramCore.BusService.SendMessage(_viewModel, typeof(ChartViewModel), new SetChartTypeMessage(chartType));
        }

        public Dictionary<string, object> GetCandleSettings(int chartType)
        {
            if (!ProgramCore.ConfigManager.Chart.SeriesSettings.TryGetValue(chartType, out SeriesSettings settings))
            {
                return null;
            }

            return settings?.Values;
        }
        
        public void SetResolution(string resolution)
        {
            TradingViewKLineIntervalType interval = Enum.GetValues<TradingViewKLineIntervalType>().FirstOrDefault(value => string.Equals(resolution, value.GetDescription(), StringComparison.Ordinal));
            if (interval > 0)
            {
                if (_viewModel?.Symbol?.Owner.Status == ConnectionStatus.Connected)
                {
                    _viewModel.TimeFrame = (KlineIntervalType)interval;
                    return;
                }
            }

            _viewModel?.ChartBrowser?.ExecuteJavaScript("window.updateView?.(true);");
        }
        
        public void WidgetCreated()
        {
        }
        
        public void DocumentCreated()
        {
            BlockHotKeys = false;
            _viewModel.UpdateView();
        }

        public void ClearLastBar()
        {
            LoadedData = false;
            _maxOpenTime = 0;
            HasSeveralBars = false;
            _oldestLoadedKlineTime = long.MaxValue;
            SetLastRealKline(null, true);
        }
        
        public void SetDrawingToolsVisibility(bool visible)
        {
            _viewModel.ChartBrowser?.ExecuteJavaScript("if(window.showDrawingTools != undefined) window.showDrawingTools(" + visible.ToString().ToLowerInvariant() + ")");
        }
        
        public void OpenUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return;
            }

            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        public long GetTimeFrame()
        {
            return (int)_viewModel.TimeFrame;
        }
        
        public void OnKeyDown(string code, bool shiftPressed, bool controlPressed, bool altPressed)
        {
            if (BlockHotKeys)
            {
                return;
            }

            ProcessKey(code, shiftPressed, controlPressed, altPressed);
        }
        
        public void OnMouseDown()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                ProgramCore.DockingManager.SetActive(_viewModel);
                _viewModel.Activate();
            });
        }

        public void OnKeyUp(string code, bool shiftPressed, bool controlPressed, bool altPressed)
        {
            if (BlockHotKeys)
            {
                return;
            }

            ProcessKey(code, shiftPressed, controlPressed, altPressed, true);
        }

        private static string CheckChartLayoutIsValidJson(string layout)
        {
            if (string.IsNullOrWhiteSpace(layout))
            {
                return string.Empty;
            }

            try
            {
                using JsonDocument _ = JsonDocument.Parse(layout);
                return layout;
            }
            catch (JsonException e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ChartJSError, $"Saved chart layout of {layout.Length} chars is broken and not loaded: {e.Message}", null);
                return string.Empty;
            }
        }
        
        private static Key ConvertKeyByName(string keyName)
        {
            keyName = keyName.ToUpperInvariant();
            if (!KeyNameLookup.TryGetValue(keyName, out Key key))
            {
                return Key.None;
            }

            return key;
        }

        public TradingViewConfiguration GetConfiguration()
        {
            if (_configuration == null)
            {
                TradingViewConfiguration.ExchangeInfo[] exchanges = Enum.GetValues<ExchangeType>().Where(exchangeType => exchangeType != ExchangeType.Prop).Select(exchangeType => new TradingViewConfiguration.ExchangeInfo
                {
                    name = exchangeType.GetDescription(),
                    desc = exchangeType.GetDescription(),
                    value = exchangeType.GetDescription().Split(' ')[0]
                }).ToArray();

                List<TradingViewConfiguration.SymbolInfo> list = new()
                {
                    new TradingViewConfiguration.SymbolInfo
                    {
                        value = "All",
                        name = "All"
                    }
                };

                list.AddRange(Enum.GetValues<SymbolType>().Where(symbolType => symbolType is SymbolType.Stock or SymbolType.Future or SymbolType.Spot).Select(symbolType => new TradingViewConfiguration.SymbolInfo
                {
                    value = symbolType.GetDescription(),
                    name = symbolType.GetDescription()
                }));

                string[] resolutions = Enum.GetValues<TradingViewKLineIntervalType>().Select(x => x.GetDescription()).ToArray();
                _configuration = new TradingViewConfiguration
                {
                    supports_marks = false,
                    supports_timescale_marks = false,
                    supports_time = true,
                    symbols_types = list.ToArray(),
                    supported_resolutions = resolutions,
                    exchanges = exchanges
                };
            }

            return _configuration;
        }

        public TradingViewSymbol GetSymbol(string title)
        {
            if (ChartOpenInterestBridge.IsOpenInterestSymbol(title))
            {
                return _openInterestBridge.Resolve(title);
            }

            if (TradingViewSymbol.ResolverMap.TryGetValue(title, out TradingViewSymbol existing))
            {
                return existing;
            }

            foreach ((ExchangeType exchangeType, string exchangeName) in ExchangeNameOrdered)
            {
                if (!title.StartsWith(exchangeName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string symbolTitle = title.Substring(exchangeName.Length).Trim();
                foreach (Symbol symbol in TradingCore.ExchangeStorage[exchangeType].SymbolStorage.GetSymbols(false))
                {
                    if (string.Equals(symbol.Title, symbolTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        return new TradingViewSymbol(symbol);
                    }
                }
            }

            foreach (IExchange exchange in TradingCore.ExchangeStorage)
            {
                foreach (Symbol symbol in exchange.SymbolStorage.GetSymbols(false))
                {
                    TradingViewSymbol candidate = new(symbol);
                    if (candidate.ticker.Equals(title, StringComparison.Ordinal) || candidate.description.Equals(title, StringComparison.Ordinal))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        public void SelectTradeById(string id, object props)
        {
            if (props is not Dictionary<string, object> d)
            {
                return;
            }

            long dateStart = 0;
            if (d["title"] is double title)
            {
                dateStart = (long)title;
            }
            else
            {
                long.TryParse(Convert.ToString(d["title"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out dateStart);
            }

            if (_viewModel is not { IsLoaded: true })
            {
                return;
            }

            Symbol activeSymbol = _viewModel?.UsedSymbol;
            IExchangeUserConnection activeConnection = _viewModel?.ActiveConnection;
            if (activeSymbol == null || activeConnection == null || activeConnection.GetUserConnection(activeSymbol.Type)?.Status != ConnectionStatus.Connected || _viewModel == null)
            {
                return;
            }

            if (!_viewModel.ShowTrades)
            {
                return;
            }

            List<Deal> deals = activeConnection.Account?.GetDeals() ?? [];
            List<Deal> matching = new(deals.Count);
            foreach (Deal deal in deals)
            {
                if (!deal.Symbol.Equals(activeSymbol))
                {
                    continue;
                }

                int divider = activeSymbol.Exchange == ExchangeType.GateIo ? 1000 : 100;
                long? open = DateTimeUtility.ConvertToMilliseconds(deal.OpenTime) / divider * divider;
                long? close = DateTimeUtility.ConvertToMilliseconds(deal.CloseTime) / divider * divider;
                long? closePlus = close + divider;
                if (dateStart >= open && dateStart <= closePlus)
                {
                    matching.Add(deal);
                }
            }

            switch (matching.Count)
            {
                case 0:
                    return;
                case 1:
                    ShowDeal(matching[0]);
                    return;
                default:
                    Deal last = matching.MinBy(static deal => deal.OpenTime);
                    if (last != null)
                    {
                        ShowDeal(last);
                    }

                    return;
            }
        }

        public void ClearSelection()
        {
            HideDeals();
        }

        public void RefreshSettings(string key, string settingValue)
        {
            if (_viewModel.ChartBrowser == null)
            {
                return;
            }

            if (key.Contains("symbolWatermark", StringComparison.Ordinal))
            {
                ProgramCore.ConfigManager.Chart.TradingViewSettings.Remove(key);
                SettingsSaver.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
                return;
            }

            if (!ProgramCore.ConfigManager.Chart.TradingViewSettings.TryAdd(key, settingValue))
            {
                ProgramCore.ConfigManager.Chart.TradingViewSettings[key] = settingValue;
            }

            SettingsSaver.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
        }
        
        public bool CheckInterval(string interval)
        {
            return true;
        }
        
        public void UnSubscribeBars(string id)
        {
        }

        public void SubscribeBars(string interval, string id)
        {
            Symbol symbol = _lastSymbol;
            Kline kline = _lastRealKline;
            if (symbol == null || kline == null)
            {
                return;
            }

            if (!string.Equals(id, $"{symbol.Exchange}{symbol.Title}_#_{symbol.QuoteAsset}_#_{((TradingViewKLineIntervalType)kline.IntervalType).GetDescription()}", StringComparison.Ordinal))
            {
                return;
            }

            _viewModel.ChartBrowser?.ExecuteJavaScript($"window.kline?.('{id}', {kline.StartTime},{kline.OpenPrice.ToString(Provider)},{kline.ClosePrice.ToString(Provider)},{kline.LowPrice.ToString(Provider)},{kline.HighPrice.ToString(Provider)},{kline.Volume.ToString(Provider)})");
        }

        public async void ScreenToFile(byte[] array)
        {
            Bitmap original = DrawLogo(array);
            FilePickerFileType filePickerFile = new(string.Empty)
            {
                Patterns = new List<string> { "*.png" }
            };

            FilePickerSaveOptions settings = new()
            {
                DefaultExtension = "png",
                FileTypeChoices = new List<FilePickerFileType> { filePickerFile }
            };

            IStorageProvider provider = ProgramCore.DockingManager.ActiveWindow?.MainWindow.StorageProvider;
            if (provider == null)
            {
                return;
            }

            IStorageFile storageFile = await provider.SaveFilePickerAsync(settings);
            string path = storageFile?.Path.LocalPath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                original.Save(path);
            }

            original.Dispose();
        }
        
        public void ScreenToClipboard(byte[] array)
        {
            Dispatcher.UIThread.Post(async () =>
            {
                using Bitmap image = DrawLogo(array);
                using MemoryStream stream = new();
                image.Save(stream);
                stream.Position = 0;
                DataTransfer data = new();
                data.Add(DataTransferItem.Create(DataFormat.CreateBytesPlatformFormat("image/png"), stream.ToArray()));
                IClipboard clip = ProgramCore.DockingManager.ActiveWindow?.MainWindow.Clipboard;
                await (clip?.SetDataAsync(data) ?? Task.CompletedTask);
            });
        }
        
        public bool TradesInitialized()
        {
            return _isFirstTimeTakeScreen;
        }

        public List<TVProperties> GetAllTrades()
        {
            if (_isDisposed)
            {
                return [];
            }

            _tradesLock.EnterReadLock();
            try
            {
                return _lastTrades.Values.ToList();
            }
            finally
            {
                _tradesLock.ExitReadLock();
            }
        }
        
        public List<TVProperties> GetAllDrawings()
        {
            Symbol activeSymbol = _viewModel.UsedSymbol;
            DrawingObject[] drawings = activeSymbol?.Drawings.ToArray();
            if (drawings == null || activeSymbol is null)
            {
                return [];
            }

            List<TVProperties> result = new(drawings.Length);
            try
            {
                foreach (DrawingObject drawing in drawings)
                {
                    if (!drawing.IsActivated && TradingViewSignalLevels.Find(activeSymbol, drawing.ID) is null && !TradingViewSignalLevels.IsLegacyChartProjection(activeSymbol, drawing))
                    {
                        drawing.Properties.TryAdd("globalID", drawing.ID);
                        result.Add(new TVProperties { ToolName = drawing.ToolName, Properties = drawing.Properties, Points = drawing.Points, JSON = drawing.PropertiesJSON, GlobalID = drawing.ID.ToString() });
                    }
                }
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ChartBrowserError, e);
            }

            bool shouldTranslateLevels = ProgramCore.ConfigManager.Chart.LevelTranslation;
            foreach (PriceLevel newLevel in activeSymbol.PriceLevels)
            {
                if (!shouldTranslateLevels)
                {
                    continue;
                }

                if (newLevel.Source == PriceLevelSourceType.Chart || newLevel.Type != PriceLevelType.Simple)
                {
                    if (!TradingViewSignalLevels.IsChartLevel(newLevel) || newLevel.Type != PriceLevelType.Simple && newLevel.IsActivated && !newLevel.IsRepeatable)
                    {
                        continue;
                    }

                    result.Add(TradingViewSignalLevels.ToProperties(newLevel));
                }
            }

            LoadedData = true;
            return result;
        }

        public Task<string> GetSignalPushMenuState(string globalId)
        {
            return GetSignalPushMenuStateAsync(globalId);
        }

        public async Task<string> GetSignalPushMenuStateAsync(string globalId)
        {
            (bool available, bool pushAvailable, PriceLevelType? signalType, string signalTitle, string title, int? limit, int? counter, ExchangeType? Exchange, SymbolType? Type, string Name) = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Symbol usedSymbol = _viewModel.UsedSymbol;
                PriceLevel priceLevel = usedSymbol == null || !ProgramCore.ConfigManager.Chart.LevelTranslation ? null : TradingViewSignalLevels.GetSignal(usedSymbol, globalId);
                BraroroUserLimits limits = TradingCore.BraroroLK.UserLimits.Limits;
                bool isAvailable = priceLevel != null;
                bool isPushAvailable = priceLevel != null && !priceLevel.IsChangingType && ProgramCore.ConfigManager.General.IsLevelPushEnabled && BraroroCloudConfig.IsSupportServerAlerts(usedSymbol.Exchange);
                return (isAvailable, isPushAvailable, priceLevel?.Type, ProgramCore.Localizer[priceLevel?.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert ? "RemoveLevelAlert" : "AddLevelAlert"], ProgramCore.Localizer[priceLevel?.Type == PriceLevelType.ServerAlert ? "SignalRemovePushToPhone" : "SignalPushToPhone"], limits?.CrossingLimit, limits?.CrossingsCreated, usedSymbol?.Exchange, usedSymbol?.Type, usedSymbol?.Name);
            }).GetTask().ConfigureAwait(false);

            Dictionary<string, object> data = new(StringComparer.Ordinal)
            {
                ["Available"] = available,
                ["PushAvailable"] = pushAvailable,
                ["SignalEnabled"] = signalType is PriceLevelType.Signal or PriceLevelType.ServerAlert,
                ["Enabled"] = signalType == PriceLevelType.ServerAlert,
                ["SignalTitle"] = signalTitle,
                ["Title"] = title,
                ["Counter"] = limit >= 0 ? string.Format(CultureInfo.InvariantCulture, "{0}/{1}", counter, limit) : "—",
                ["Symbol"] = Name == null ? string.Empty : $"{Exchange}:{Type}:{Name}"
            };

            return SpanJson.JsonSerializer.Generic.Utf16.Serialize(data);
        }

        public Task<bool> SetSignalPushEnabled(string globalId, string symbolKey, bool enabled, double x, double y)
        {
            return SetSignalPushEnabledAsync(globalId, symbolKey, enabled, x, y);
        }

        public Task<bool> SetSignalPushEnabledAsync(string globalId, string symbolKey, bool enabled, double x, double y)
        {
            return SetLevelAlertTypeAsync(globalId, symbolKey, enabled ? (int)PriceLevelType.ServerAlert : (int)PriceLevelType.Signal, x, y);
        }

        public Task<bool> SetLevelAlertType(string globalId, string symbolKey, int type, double x, double y)
        {
            return SetLevelAlertTypeAsync(globalId, symbolKey, type, x, y);
        }

        public async Task<bool> SetLevelAlertTypeAsync(string globalId, string symbolKey, int type, double x, double y)
        {
            bool saved = false;
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                Symbol symbol = _viewModel.UsedSymbol;
                if (_isChangingLevelType || symbol == null || !ProgramCore.ConfigManager.Chart.LevelTranslation || !string.Equals(symbolKey, $"{symbol.Exchange}:{symbol.Type}:{symbol.Name}", StringComparison.Ordinal))
                {
                    return;
                }

                _isChangingLevelType = true;
                try
                {
                    int? limit = null;
                    saved = await TradingViewSignalLevels.ChangeTypeAsync(symbol, globalId, (PriceLevelType)type, resolved => limit = resolved).ConfigureAwait(true);
                    if (!saved)
                    {
                        if (ReferenceEquals(symbol, _viewModel.UsedSymbol))
                        {
                            if (limit.HasValue)
                            {
                                _viewModel.OwnerWindow?.ShowSignalPushLimit(limit.Value, x, y);
                            }
                            else
                            {
                                ProgramCore.Notifier.Publish(AppNotification.SignalLevelSaveFailed, new NotificationSettings(NotificationType.Both), TradingCore.BraroroLK.CloudConfig.SynchronizationError ?? string.Empty);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    ProgramCore.Notifier.Publish(AppNotification.SignalLevelSaveFailed, new NotificationSettings(NotificationType.Both), exception.Message);
                }
                finally
                {
                    _isChangingLevelType = false;
                    UpdateSignalLevels();
                }
            }).ConfigureAwait(false);
            return saved;
        }

        public decimal GetTick()
        {
            return _viewModel.UsedSymbol?.TickSize ?? decimal.Zero;
        }
        
        public void RemoveLevelById(string id)
        {
            Symbol symbol = _viewModel.UsedSymbol;
            ChartDrawingsStorage drawings = symbol?.Drawings;
            if (symbol == null)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                PriceLevel signal = TradingViewSignalLevels.Find(symbol, id);
                if (signal is not null)
                {
                    symbol.PriceLevels.Remove(new[] { signal }, false);
                }

                drawings?.RemoveByID(id);
            });
        }
        
        public void CreateTrades()
        {
            if (_viewModel is not { IsLoaded: true })
            {
                _isFirstTimeTakeScreen = false;
                return;
            }

            Symbol activeSymbol = _viewModel?.UsedSymbol;
            IExchangeUserConnection activeConnection = _viewModel?.ActiveConnection;
            if (activeSymbol == null || activeConnection == null || activeConnection.GetUserConnection(activeSymbol.Type)?.Status != ConnectionStatus.Connected || _viewModel == null)
            {
                _isFirstTimeTakeScreen = false;
                return;
            }

            if (!_viewModel.ShowTrades)
            {
                _viewModel.ChartBrowser?.ExecuteJavaScript("window.clearTrades();");
                HideDeals();
                _isFirstTimeTakeScreen = false;
                return;
            }

            List<Trade> trades = activeConnection.Account?.GetDailyTrades(activeSymbol);
            if (trades == null)
            {
                _isFirstTimeTakeScreen = false;
                return;
            }

            UpdateTrades(trades);
        }
        
        public void CreateLevels()
        {
            DrawingObject[] prepatedDrawings = _viewModel?.UsedSymbol?.Drawings.ToArray();
            if (prepatedDrawings == null)
            {
                return;
            }

            foreach (DrawingObject newDrawing in prepatedDrawings)
            {
                if (newDrawing.IsActivated && newDrawing.Type == PriceLevelType.Signal)
                {
                    continue;
                }

                NewLevel(newDrawing, false);
            }

            LoadedData = true;
        }

        public void SetLastLayout(string layout)
        {
            _viewModel.LastLayout = layout;
        }
        
        public bool NeedResetScale()
        {
            return _viewModel.NeedResetScale;
        }
        
        public void ScaleWasReset()
        {
            _viewModel.NeedResetScale = false;
        }
        
        public async Task<string> AddDrawing(string tool, object points, object props, string jsonProps)
        {
            Symbol activeSymbol = _viewModel.UsedSymbol;
            ChartDrawingsStorage drawingStorage = activeSymbol?.Drawings;
            if (drawingStorage == null || activeSymbol == null || points is not IEnumerable<object> pts || props is not Dictionary<string, object> properties)
            {
                return string.Empty;
            }

            List<DrawingPoint> convertedPoints = [];
            bool isLevelTool = tool is "horizontal_line" or "horizontal_ray";
            string globalId = properties.TryGetValue("globalID", out object existingId) && existingId != null ? existingId.ToString() : string.Empty;

            foreach (object pt in pts)
            {
                if (pt is not Dictionary<string, object> point || !point.TryGetValue("time", out object t) || !point.TryGetValue("price", out object p))
                {
                    continue;
                }

                decimal price = p as decimal? ?? (decimal)(p as double? ?? -999d);
                if (price == -999m)
                {
                    decimal.TryParse(Convert.ToString(p, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out price);
                }

                long time = t as long? ?? (long)(t as double? ?? -999d);
                if (time == -999)
                {
                    long.TryParse(Convert.ToString(t, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out time);
                }

                DrawingPoint drawingPoint = new(price, time);
                convertedPoints.Add(drawingPoint);
            }

            bool shouldTranslateLevels = ProgramCore.ConfigManager.Chart.LevelTranslation;
            if (shouldTranslateLevels && string.Equals(tool, "signal_level", StringComparison.Ordinal))
            {
                if (convertedPoints.Count == 0 || convertedPoints[0].Price <= decimal.Zero)
                {
                    return string.Empty;
                }

                Color color = properties.TryGetValue("linecolor", out object colorValue) && colorValue != null ? Color.Parse(colorValue.ToString()) : PriceLevelsStorage.DefaultSignalColor;
                int thick = properties.TryGetValue("linewidth", out object width) ? Convert.ToInt32(width, CultureInfo.InvariantCulture) : PriceLevelsStorage.DefaultThick;
                DashStyle dash = properties.TryGetValue("linestyle", out object style) ? Convert.ToInt32(style, CultureInfo.InvariantCulture) switch
                {
                    0 => DashStyle.Solid,
                    2 => DashStyle.Dash,
                    _ => DashStyle.Dot
                } : PriceLevelsStorage.DefaultSignalDashStyle;

                PriceLevel signal = await Dispatcher.UIThread.InvokeAsync(() => TradingViewSignalLevels.CreateAsync(activeSymbol, convertedPoints[0].Price, color, thick, dash)).ConfigureAwait(false);
                return signal.ID.ToString();
            }

            Color lineColor = isLevelTool ? Color.Parse(properties["linecolor"].ToString()) : Colors.Transparent;
            int lineWidth = isLevelTool ? int.Parse(properties["linewidth"].ToString(), CultureInfo.InvariantCulture) : 1;
            int lineType = isLevelTool ? int.Parse(properties["linestyle"].ToString(), CultureInfo.InvariantCulture) : 0;
            DashStyle dashStyle = lineType switch
            {
                2 => DashStyle.Dash,
                0 => DashStyle.Solid,
                _ => DashStyle.Dot
            };
            if (isLevelTool && shouldTranslateLevels)
            {
                if (convertedPoints.Count == 0 || convertedPoints[0].Price <= decimal.Zero)
                {
                    return string.Empty;
                }

                string signalId = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    PriceLevel existingSignal = TradingViewSignalLevels.Find(activeSymbol, globalId);
                    if (existingSignal is not null)
                    {
                        return existingSignal.ID.ToString();
                    }

                    DrawingObject drawing = Guid.TryParse(globalId, out Guid drawingId)
                        ? new DrawingObject(drawingId, convertedPoints[0].Price, lineColor, lineWidth, activeSymbol.TickSizeCount, dashStyle, convertedPoints, jsonProps, tool)
                        : drawingStorage.CreateDrawing(tool, convertedPoints, lineColor, lineWidth, activeSymbol.TickSizeCount, dashStyle, properties, jsonProps);
                    PriceLevel level = TradingViewSignalLevels.FromDrawing(activeSymbol, drawing);
                    activeSymbol.PriceLevels.Add(level, false, false);
                    return level.ID.ToString();
                }).GetTask().ConfigureAwait(false);
                return signalId;
            }
            
            if (string.IsNullOrWhiteSpace(globalId))
            {
                DrawingObject newDrawing = drawingStorage.CreateDrawing(tool, convertedPoints, lineColor, lineWidth, activeSymbol.TickSizeCount, dashStyle, properties, jsonProps);
                drawingStorage.Add(newDrawing, null);
                return newDrawing.ID.ToString();
            }

            DrawingObject existingDrawing = drawingStorage.GetDrawing(globalId);
            if (existingDrawing == null)
            {
                existingDrawing = drawingStorage.CreateDrawing(tool, convertedPoints, lineColor, lineWidth, activeSymbol.TickSizeCount, dashStyle, properties, jsonProps);
                drawingStorage.Add(existingDrawing, null);
                return existingDrawing.ID.ToString();
            }

            drawingStorage.Update(existingDrawing.ID, tool, convertedPoints, lineColor, lineWidth, dashStyle, properties, jsonProps, null);
            return existingDrawing.ID.ToString();
        }

        public void UpdateDrawingProperties(string globalId, string tool, object props, string jsonProps)
        {
            Symbol symbol = _viewModel.UsedSymbol;
            ChartDrawingsStorage drawingStorage = symbol?.Drawings;
            if (drawingStorage == null || symbol == null || props is not Dictionary<string, object> properties)
            {
                return;
            }

            if (string.Equals(tool, "signal_level", StringComparison.Ordinal) ||
                tool is "horizontal_line" or "horizontal_ray" && TradingViewSignalLevels.Find(symbol, globalId) is not null)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    PriceLevel signal = TradingViewSignalLevels.Find(symbol, globalId);
                    if (signal is not null)
                    {
                        if (properties.TryGetValue("linecolor", out object colorValue) && colorValue != null)
                        {
                            signal.Color = Color.Parse(colorValue.ToString());
                        }

                        if (properties.TryGetValue("linewidth", out object widthValue))
                        {
                            signal.Thick = Convert.ToInt32(widthValue, CultureInfo.InvariantCulture);
                        }

                        if (properties.TryGetValue("linestyle", out object styleValue))
                        {
                            int lineType = Convert.ToInt32(styleValue, CultureInfo.InvariantCulture);
                            signal.DashStyle = lineType switch
                            {
                                0 => DashStyle.Solid,
                                2 => DashStyle.Dash,
                                _ => DashStyle.Dot
                            };
                        }

                        return;
                    }

                    DrawingObject drawing = drawingStorage.GetDrawing(globalId);
                    if (drawing != null)
                    {
                        drawingStorage.Update(drawing.ID, tool, drawing.Points, drawing.Color, drawing.Thick, drawing.DashStyle, properties, jsonProps, null);
                    }
                });
                return;
            }

            bool isLevelTool = tool is "horizontal_line" or "horizontal_ray";
            Color lineColor = isLevelTool ? Color.Parse(properties["linecolor"].ToString()) : Colors.Transparent;
            int lineWidth = isLevelTool ? int.Parse(properties["linewidth"].ToString(), CultureInfo.InvariantCulture) : 1;
            int lineType = isLevelTool ? int.Parse(properties["linestyle"].ToString(), CultureInfo.InvariantCulture) : 0;
            DashStyle dashStyle = lineType switch
            {
                2 => DashStyle.Dash,
                0 => DashStyle.Solid,
                _ => DashStyle.Dot
            };

            if (!string.IsNullOrWhiteSpace(globalId))
            {
                DrawingObject drawing = drawingStorage.GetDrawing(globalId);
                if (drawing != null)
                {
                    drawingStorage.Update(drawing.ID, tool, drawing.Points, lineColor, lineWidth, dashStyle, properties, jsonProps, null);
                }
            }
        }

        public void UpdateDrawingPoints(string globalId, string tool, object points)
        {
            Symbol symbol = _viewModel.UsedSymbol;
            ChartDrawingsStorage drawingStorage = symbol?.Drawings;
            if (drawingStorage == null || symbol == null || points is not IEnumerable<object> pts)
            {
                return;
            }

            List<DrawingPoint> pPoints = new();
            foreach (object pt in pts)
            {
                if (pt is not Dictionary<string, object> point || !point.TryGetValue("time", out object t) || !point.TryGetValue("price", out object p))
                {
                    continue;
                }

                decimal price = p as decimal? ?? (decimal)(p as double? ?? -999d);
                if (price == -999m)
                {
                    decimal.TryParse(Convert.ToString(p, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out price);
                }

                long time = t as long? ?? (long)(t as double? ?? -999d);
                if (time == -999)
                {
                    long.TryParse(Convert.ToString(t, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out time);
                }

                DrawingPoint drawingPoint = new(price, time);
                pPoints.Add(drawingPoint);
            }

            if (string.Equals(tool, "signal_level", StringComparison.Ordinal) ||
                tool is "horizontal_line" or "horizontal_ray" && TradingViewSignalLevels.Find(symbol, globalId) is not null)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    PriceLevel signal = TradingViewSignalLevels.Find(symbol, globalId);
                    if (signal is not null && pPoints.Count > 0)
                    {
                        symbol.PriceLevels.ChangePrice(signal, Symbol.GetLong(pPoints[0].Price, symbol.TickSizeCount));
                        if (signal.TimePoint > 0 && string.Equals(tool, "horizontal_ray", StringComparison.Ordinal))
                        {
                            signal.TimePoint = pPoints[0].Time * 1000;
                        }

                        return;
                    }

                    DrawingObject drawing = drawingStorage.GetDrawing(globalId);
                    if (drawing != null && pPoints.Count > 0)
                    {
                        drawingStorage.Update(drawing.ID, tool, pPoints, drawing.Color, drawing.Thick, drawing.DashStyle, drawing.Properties, drawing.PropertiesJSON, null);
                    }
                });
                return;
            }

            if (!string.IsNullOrWhiteSpace(globalId))
            {
                DrawingObject drawing = drawingStorage.GetDrawing(globalId);
                if (drawing != null)
                {
                    drawingStorage.Update(drawing.ID, tool, pPoints, drawing.Color, drawing.Thick, drawing.DashStyle, drawing.Properties, drawing.PropertiesJSON, null);
                }
            }
        }
        
        public void AddLevel(string id, string tool, object points, object props, string jsonProps)
        {
            Symbol activeSymbol = _viewModel?.UsedSymbol;
            ChartDrawingsStorage drawingStorage = activeSymbol?.Drawings;
            if (drawingStorage == null || activeSymbol == null || points is not IEnumerable<object> pts || props is not Dictionary<string, object> properties)
            {
                return;
            }

            List<DrawingPoint> convertedPoints = [];
            bool isLevelTool = tool is "horizontal_line" or "horizontal_ray";
            string globalId = properties.TryGetValue("globalID", out object existingId) && existingId != null ? existingId.ToString() : string.Empty;

            foreach (object pt in pts)
            {
                if (pt is not Dictionary<string, object> point || !point.TryGetValue("time", out object t) || !point.TryGetValue("price", out object p))
                {
                    continue;
                }

                decimal price = p as decimal? ?? (decimal)(p as double? ?? -999d);
                if (price == -999m)
                {
                    decimal.TryParse(Convert.ToString(p, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out price);
                }

                long time = t as long? ?? (long)(t as double? ?? -999d);
                if (time == -999)
                {
                    long.TryParse(Convert.ToString(t, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out time);
                }

                DrawingPoint drawingPoint = new(price, time);
                convertedPoints.Add(drawingPoint);
            }

            Color lineColor = isLevelTool ? Color.Parse(properties["linecolor"].ToString()) : Colors.Transparent;
            int lineWidth = isLevelTool ? int.Parse(properties["linewidth"].ToString(), CultureInfo.InvariantCulture) : 1;
            int lineType = isLevelTool ? int.Parse(properties["linestyle"].ToString(), CultureInfo.InvariantCulture) : 0;
            DashStyle dashStyle = lineType switch
            {
                2 => DashStyle.Dash,
                0 => DashStyle.Solid,
                _ => DashStyle.Dot
            };

            if (string.IsNullOrWhiteSpace(globalId))
            {
                DrawingObject drawing = drawingStorage.CreateDrawing(tool, convertedPoints, lineColor, lineWidth, activeSymbol.TickSizeCount, dashStyle, properties, jsonProps);
                drawingStorage.Add(drawing, null);
                return;
            }

            DrawingObject existing = drawingStorage.GetDrawing(globalId);
            if (existing == null)
            {
                existing = drawingStorage.CreateDrawing(tool, convertedPoints, lineColor, lineWidth, activeSymbol.TickSizeCount, dashStyle, properties, jsonProps);
                drawingStorage.Add(existing, null);
                return;
            }

            drawingStorage.Update(existing.ID, tool, convertedPoints, lineColor, lineWidth, dashStyle, properties, jsonProps, null);
        }

        public bool IsSignalLevelMode()
        {
            return _viewModel.DrawSignalMode;
        }

        public void VisibilityIndicatorsWindw(bool isIndicatorsWindwoShowed)
        {
            BlockHotKeys = isIndicatorsWindwoShowed;
        }

        public string CyrillicToLatin(string text)
        {
            return TransliterationUtility.CyrillicToLatin(text);
        }

        public void ClearSignalLevels()
        {
            if (_viewModel.UsedSymbol == null)
            {
                return;
            }

            _viewModel.ChartBrowser?.ExecuteJavaScript("window.clearSignalLevels();");
        }

        public void ClearAllDrawings()
        {
            _viewModel.ChartBrowser?.EvaluateJavaScript<bool>("if(window != null) window.clearAllDrawings();");
        }

        public void DrawLineTool(string lineToolName)
        {
            _viewModel.ChartBrowser?.EvaluateJavaScript<bool>("if(window != null) window.drawLineTool('" + lineToolName + "');");
        }

        public long GetTime()
        {
            return DateTimeUtility.ConvertToSeconds(DateTime.UtcNow).Value;
        }
        
        public TVProperties GetPropsByHash(int hash)
        {
            return _hashToProps[hash];
        }

        public void RemoveHash(int hash)
        {
            if (_hashToProps.ContainsKey(hash))
            {
                _hashToProps.TryRemove(hash, out TVProperties _);
            }
        }
        
        public BarItem[] GetKlines(string exchange, string titleSymbol, string interval, long from, long to)
        {
            try
            {
                ExchangeType? exchangeType = exchange.FromDescription<ExchangeType>();
                Symbol symbol = null;
                if (exchangeType != null)
                {
                    foreach (Symbol candidate in TradingCore.ExchangeStorage[exchangeType.Value].SymbolStorage.GetSymbols(true))
                    {
                        if (string.Equals(candidate.Title, titleSymbol, StringComparison.Ordinal))
                        {
                            symbol = candidate;
                            break;
                        }
                    }
                }

                TradingViewKLineIntervalType? intervalType = interval.FromDescription<TradingViewKLineIntervalType>();
                if (intervalType is not { } selectedIntervalType)
                {
                    return [];
                }

                if (_lastFrame != selectedIntervalType || !Equals(symbol, _lastSymbol))
                {
                    ClearLastBar();
                }
                _lastFrame = selectedIntervalType;
                _lastSymbol = symbol;

                BarItem[] barItems = GetKlines(from * 1000, to * 1000, symbol, (KlineIntervalType)selectedIntervalType);
                long lastClosedAt = 0;
                BarItem? lastOpenBar = null;

                for (int i = 0; i < barItems.Length; i++)
                {
                    BarItem item = barItems[i];
                    if (item.IsClosed && i < barItems.Length - 1)
                    {
                        lastClosedAt = Math.Max(lastClosedAt, item.time);
                    }

                    if (lastOpenBar is not { } current || item.time > current.time)
                    {
                        lastOpenBar = item;
                    }
                }

                if (barItems.Length > 0)
                {
                    _oldestLoadedKlineTime = Math.Min(barItems[0].time, _oldestLoadedKlineTime);
                }

                _maxOpenTime = Math.Max(lastClosedAt, _maxOpenTime);

                if (lastOpenBar is { } liveBar)
                {
                    if (_lastRealKline == null || liveBar.time > _lastRealKline.StartTime)
                    {
                        Kline liveKline = new()
                        {
                            IntervalType = (KlineIntervalType)selectedIntervalType,
                            ClosePrice = liveBar.close,
                            OpenPrice = liveBar.open,
                            LowPrice = liveBar.low,
                            HighPrice = liveBar.high,
                            Volume = liveBar.volume,
                            IsClosed = liveBar.IsClosed,
                            StartTime = liveBar.time
                        };
                        SetLastRealKline(liveKline);
                    }
                }

                _checkIntervalFirstTime = _lastRealKline != null;
                if (barItems.Length > 1)
                {
                    HasSeveralBars = true;
                }

                return barItems;
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ChartWrapperErrorError, e);
            }

            return [];
        }

        public Task<BarItem[]> GetOiBars(string ticker, string interval, long from, long to, int countBack = 0)
        {
            return _openInterestBridge.GetBarsAsync(ticker, interval, from, to, countBack);
        }

        public bool IsBrowserDebug()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        public void BrowserDebugLog(string message)
        {
#if DEBUG
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            System.Console.WriteLine($"[{timestamp}] [JS] {message}");
#endif
        }

        public string GetOiExchange(string ticker)
        {
            return _openInterestBridge.GetDefaultExchange(ticker);
        }

        public void SubscribeOiBars(string ticker, string interval, string uid)
        {
            _openInterestBridge.Subscribe(ticker, interval, uid);
        }

        public void UnsubscribeOiBars(string uid)
        {
            _openInterestBridge.Unsubscribe(uid);
        }

        public void DisableUpdate()
        {
            DisabledOverridesUpdate = true;
        }

        public void EnableUpdate()
        {
            DisabledOverridesUpdate = false;
        }

        public bool HasSeveralTimes()
        {
            return HasSeveralBars;
        }

        public void UpdateDrawings()
        {
            if (HasSeveralBars && !_drawingsUpdated)
            {
                _viewModel.ChartBrowser?.ExecuteJavaScript("window.needUpdateDrawings?.()");
            }
        }

        internal void ResetOiSubscriptions()
        {
            _openInterestBridge.Reset();
        }

        internal BarItem[] GetKlines(long from, long to, Symbol symbol, KlineIntervalType interval)
        {
            if (symbol == null)
            {
                return [];
            }

            if (symbol.Owner.Status != ConnectionStatus.Connected && symbol.Owner.Status != ConnectionStatus.Connecting || symbol.Owner.IsBanned)
            {
                return [];
            }

            long remainder = from % ((int)interval * 1000L);
            if (remainder > 0)
            {
                from -= remainder;
            }

            try
            {
                Kline[] klines = symbol.Klines.GetKlines(interval, from, to, null, null).Result;
                List<BarItem> result = new(klines.Length);
                foreach (Kline kline in klines.OrderBy(x => x.StartTime))
                {
                    BarItem item = new()
                    {
                        time = kline.StartTime,
                        open = kline.OpenPrice,
                        low = kline.LowPrice,
                        high = kline.HighPrice,
                        close = kline.ClosePrice,
                        volume = kline.Volume,
                        IsClosed = kline.IsClosed
                    };

                    if (result.Count > 0 && result[^1].time == item.time)
                    {
                        result[^1] = item;
                        continue;
                    }

                    result.Add(item);
                }

                return result.ToArray();
            }
            catch
            {
                return [];
            }
        }

        internal void UpdateSignalLevels()
        {
            if (LoadedData)
            {
                _viewModel.ChartBrowser?.ExecuteJavaScript("window.needUpdateDrawings()");
            }
        }

        internal void UpdateView()
        {
            if (_viewModel.ChartBrowser is not { IsInitialized: true } || !_viewModel.IsLoaded || _viewModel.IsBanned)
            {
                return;
            }

            _viewModel.ChartBrowser.ExecuteJavaScript("window.updateView?.();");
        }

        internal void UpdateAppTheme()
        {
            if (_viewModel.ChartBrowser is not { IsInitialized: true } || !_viewModel.IsLoaded || _viewModel.IsBanned)
            {
                return;
            }

            ThemeType theme = ProgramCore.ConfigManager.General.Theme ?? ThemeType.Obsidian;
            _viewModel.ChartBrowser.ExecuteJavaScript($"window.changeAppTheme('{theme.ToString().ToLower(CultureInfo.InvariantCulture)}');");
        }
        
        internal void Register()
        {
            if (_viewModel.ChartBrowser is not { IsInitialized: true } || !_viewModel.IsLoaded || _viewModel.IsBanned)
            {
                return;
            }

            _viewModel.ChartBrowser.RegisterJavascriptObject(this, "chartBus", AsyncCallNativeMethod);
            _viewModel.ChartBrowser.ExecuteJavaScript("window.chartBus = chartBus; window.chartBus.documentCreated();");
        }
        
        internal void SendRealTimeBar(Symbol symbol, Kline kline, bool isFake = false)
        {
            try
            {
                if (!_viewModel.IsLoaded || _viewModel.IsBanned)
                {
                    return;
                }

                if (!symbol.Equals(_lastSymbol))
                {
                    return;
                }

                if (!_lastFrame.HasValue)
                {
                    return;
                }

                UpdateDrawings();
                IMarketDataRootProvider provider = TradingCore.ExchangeStorage[symbol.Exchange].MarketDataProvider;
                if (!provider.KlineIntervalEquals(symbol.Type, kline.IntervalType, (KlineIntervalType)_lastFrame.Value) ||
                    !provider.KlineIntervalEquals(symbol.Type, kline.IntervalType, _viewModel.TimeFrame))
                {
                    return;
                }

                bool isSecond = (int)kline.IntervalType < 60;
                Kline oldLastRealKline = _lastRealKline;
                if (oldLastRealKline == null && _checkIntervalFirstTime)
                {
                    return;
                }

                if (oldLastRealKline != null && kline.StartTime < oldLastRealKline.StartTime)
                {
                    return;
                }

                bool hasClosedState = symbol.Owner.KlinesHasCloseState;
                long oldLastValue = oldLastRealKline?.StartTime ?? 0;
                string id = $"{symbol.Exchange}{symbol.Title}_#_{symbol.QuoteAsset}_#_{((TradingViewKLineIntervalType)kline.IntervalType).GetDescription()}";
                bool replacedLast = false;
                bool hasContinuity = (_checkIntervalFirstTime || _lastRealKline != null) && hasClosedState
                    ? _maxOpenTime > 0 && _maxOpenTime + (int)kline.IntervalType * 1000L < kline.StartTime || _maxOpenTime == 0 && kline.StartTime != oldLastValue
                    : kline.StartTime - oldLastValue > (int)kline.IntervalType * 1000L;
                lock (_realtimeBarLock)
                {
                    if (hasContinuity && !isSecond && oldLastValue + _maxOpenTime > 0)
                    {
                        long from = _maxOpenTime > 0 ? _maxOpenTime : oldLastValue;
                        foreach (BarItem item in from <= kline.StartTime ? GetKlines(from, kline.StartTime, symbol, kline.IntervalType) : [])
                        {
                            if (_maxOpenTime > 0 && item.time <= _maxOpenTime)
                            {
                                continue;
                            }

                            if (item.time < oldLastValue)
                            {
                                continue;
                            }

                            if (item.time > kline.StartTime)
                            {
                                break;
                            }

                            if (item.IsClosed)
                            {
                                _maxOpenTime = item.time;
                            }
                            
                            if (kline.IsClosed && item.time == kline.StartTime)
                            {
                                replacedLast = true;
                            }

                            oldLastRealKline = kline;
                            _viewModel.ChartBrowser?.ExecuteJavaScript($"window.kline?.('{id}', {item.time},{item.open.ToString(Provider)},{item.close.ToString(Provider)},{item.low.ToString(Provider)},{item.high.ToString(Provider)},{item.volume.ToString(Provider)})");
                        }
                    }

                    while (_checkIntervalFirstTime && oldLastRealKline != null && kline.StartTime - oldLastRealKline.StartTime > (int)oldLastRealKline.IntervalType)
                    {
                        DateTime cr = DateTimeUtility.ConvertFromMilliseconds(oldLastRealKline.StartTime);
                        cr = new DateTime(cr.Year, cr.Month, cr.Day, cr.Hour, cr.Minute, cr.Second);
                        oldLastRealKline = _lastRealKline = new Kline
                        {
                            IntervalType = oldLastRealKline.IntervalType,
                            ClosePrice = oldLastRealKline.ClosePrice,
                            OpenPrice = oldLastRealKline.ClosePrice,
                            LowPrice = oldLastRealKline.ClosePrice,
                            HighPrice = oldLastRealKline.ClosePrice,
                            Volume = decimal.Zero,
                            IsClosed = true,
                            StartTime = (DateTimeUtility.ConvertToMilliseconds(cr) + (int)oldLastRealKline.IntervalType * 1000L).Value
                        };
                        _viewModel.ChartBrowser?.ExecuteJavaScript($"window.kline?.('{id}', {oldLastRealKline.StartTime},{oldLastRealKline.OpenPrice.ToString(Provider)},{oldLastRealKline.ClosePrice.ToString(Provider)},{oldLastRealKline.LowPrice.ToString(Provider)},{oldLastRealKline.HighPrice.ToString(Provider)},{oldLastRealKline.Volume.ToString(Provider)})");
                    }
                }

                if (!replacedLast)
                {
                    _viewModel.ChartBrowser?.ExecuteJavaScript($"window.kline?.('{id}', {kline.StartTime},{kline.OpenPrice.ToString(Provider)},{kline.ClosePrice.ToString(Provider)},{kline.LowPrice.ToString(Provider)},{kline.HighPrice.ToString(Provider)},{kline.Volume.ToString(Provider)})");
                }

                if (_firstRealtimeKline == null)
                {
                    _firstRealtimeKline = kline;
                }
                else if (kline != null && _firstRealtimeKline.StartTime < kline.StartTime && !HasSeveralBars)
                {
                    HasSeveralBars = true;
                }

                SetLastRealKline(kline, !isFake);
                if (kline != null && (replacedLast || kline.IsClosed))
                {
                    _maxOpenTime = kline.StartTime;
                }
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ChartWrapperErrorError, e);
            }
        }
        
        internal void UpdateTrades(List<Trade> trades)
        {
            if (_isDisposed)
            {
                return;
            }

            try
            {
                string theme = ProgramCore.ConfigManager.General.ChartTheme == ChartThemeType.Dark ? "dark" : "light";
                _isFirstTimeTakeScreen = false;
                Dictionary<TradeKey, TVProperties> newest = new();
                foreach (Trade trade in trades.OrderByDescending(static x => x.CreateTime).Take(TradesLimit).Reverse())
                {
                    TVProperties properties = CreateTradeMark(trade, theme);
                    TradeKey? key = KeyByTrade(properties);
                    if (key.HasValue && !ContainsTradeKey(newest, key))
                    {
                        newest.TryAdd(key.Value, properties);
                    }
                }

                _tradesLock.EnterWriteLock();
                try
                {
                    _lastTrades.Clear();
                    _orderedTradesKeys.Clear();
                    foreach (KeyValuePair<TradeKey, TVProperties> item in newest)
                    {
                        _lastTrades.TryAdd(item.Key, item.Value);
                        _orderedTradesKeys.Enqueue(item.Key);
                    }
                }
                finally
                {
                    _tradesLock.ExitWriteLock();
                }

                _isFirstTimeTakeScreen = true;

                Task<object> task = _viewModel.ChartBrowser?.EvaluateJavaScript<object>("window.updateTrades();");
                if (task != null && System.OperatingSystem.IsWindows())
                {
                    task.Wait();
                }
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ChartBrowserBusError, e);
            }
        }

        internal void ClearTrades()
        {
            if (_isDisposed)
            {
                return;
            }

            try
            {
                _tradesLock.EnterWriteLock();
                try
                {
                    _lastTrades.Clear();
                    _orderedTradesKeys.Clear();
                }
                finally
                {
                    _tradesLock.ExitWriteLock();
                }

                _viewModel.ChartBrowser?.ExecuteJavaScript("window.clearTrades();");
                HideDeals();
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ChartBrowserBusError, e);
            }
        }

        internal void NewTrade(Trade trade)
        {
            if (_isDisposed)
            {
                return;
            }

            try
            {
                if (_viewModel is not { IsLoaded: true })
                {
                    return;
                }

                if (!_viewModel.ShowTrades || trade == null)
                {
                    return;
                }

                int hash = trade.GetHashCode() + (int)DateTime.Now.Ticks;
                string theme = ProgramCore.ConfigManager.General.ChartTheme == ChartThemeType.Dark ? "dark" : "light";
                TVProperties newTrade = CreateTradeMark(trade, theme);
                TradeKey? key = KeyByTrade(newTrade);
                _tradesLock.EnterWriteLock();
                try
                {
                    if (!key.HasValue || ContainsTradeKey(_lastTrades, key))
                    {
                        return;
                    }

                    _lastTrades.Add(key.Value, newTrade);
                    _orderedTradesKeys.Enqueue(key.Value);
                    if (_orderedTradesKeys.Count > TradesLimit)
                    {
                        TradeKey toRemove = _orderedTradesKeys.Dequeue();
                        _lastTrades.Remove(toRemove);
                    }
                }
                finally
                {
                    _tradesLock.ExitWriteLock();
                }

                _hashToProps.AddOrUpdate(hash, newTrade, (_, _) => newTrade);
                _viewModel.ChartBrowser?.EvaluateJavaScript<object>($"window.createShape({hash}, 0);");
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ChartBrowserBusError, e);
            }
        }

        internal void NewLevel(DrawingObject eAddedDrawing, bool changeSubscribe)
        {
            if (eAddedDrawing.Type == PriceLevelType.Signal && eAddedDrawing.IsActivated)
            {
                return;
            }

            int hash = eAddedDrawing.GetHashCode() + (int)DateTime.Now.Ticks;
            TVProperties newDrawing = new() { ToolName = eAddedDrawing.ToolName, Properties = eAddedDrawing.Properties, Points = eAddedDrawing.Points, JSON = eAddedDrawing.PropertiesJSON, GlobalID = eAddedDrawing.ID.ToString() };
            _hashToProps.AddOrUpdate(hash, newDrawing, (_, _) => newDrawing);
            _viewModel.ChartBrowser?.EvaluateJavaScript<object>($"window.createDrawing({hash}, {(changeSubscribe ? 1 : 0)});");
        }

        internal void RemoveLevel(List<DrawingObject> eRemovedDrawings)
        {
            foreach (DrawingObject removed in eRemovedDrawings)
            {
                _viewModel.ChartBrowser?.EvaluateJavaScript<bool>($"if(window != null) window.removeDrawing('{removed.ID}'); return true;");
            }
        }

        internal void AddTrade(Trade trade)
        {
            if (!TradesInitialized())
            {
                return;
            }

            NewTrade(trade);
        }

        internal void UpdateLevel(DrawingObject changedDrawing)
        {
            if (changedDrawing.Type == PriceLevelType.Signal && changedDrawing.IsActivated)
            {
                RemoveLevel([changedDrawing]);
                return;
            }

            int hash = changedDrawing.GetHashCode() + (int)DateTime.Now.Ticks;
            TVProperties newDrawing = new() { ToolName = changedDrawing.ToolName, Properties = changedDrawing.Properties, Points = changedDrawing.Points, JSON = changedDrawing.PropertiesJSON, GlobalID = changedDrawing.ID.ToString() };
            if (_hashToProps.ContainsKey(hash))
            {
                _hashToProps[hash] = newDrawing;
            }
            else
            {
                _hashToProps.AddOrUpdate(hash, newDrawing, (_, _) => newDrawing);
            }

            _viewModel.ChartBrowser?.ExecuteJavaScript($"window.updateDrawing({hash});");
        }

        internal void SetAllOverrides()
        {
            _viewModel.ChartBrowser?.ExecuteJavaScript("window.setAllOverrides();");
        }
        
        internal void TakeScreenshotToFile()
        {
            _viewModel.ChartBrowser?.ExecuteJavaScript("window.takeScreenshotToFile();");
        }

        internal void TakeScreenshotToClipboard()
        {
            _viewModel.ChartBrowser?.ExecuteJavaScript("window.takeScreenshotToClipboard();");
        }
        
        internal void SetLastRealKline(Kline value, bool needTimerRefresh = false)
        {
            if (value == null)
            {
                HasSeveralBars = false;
                _firstRealtimeKline = null;
                DisposeRealtimeBarTimer();
            }
            else if (_realtimeBarTimer == null || _lastRealKline == null || _lastRealKline.IntervalType != value.IntervalType)
            {
                CreateBarUpdateTimer(value.IntervalType);
            }
            
            _lastRealKline = value;
            if (_lastRealKline != null)
            {
                _oldestLoadedKlineTime = Math.Min(_lastRealKline.StartTime, _oldestLoadedKlineTime);
                _checkIntervalFirstTime = true;
            }

            if (needTimerRefresh)
            {
                _lastRealtimeBarTimeSeconds = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow).Value;
            }
        }

        internal void Dispose()
        {
            _isDisposed = true;
            _openInterestBridge.Dispose();
            DisposeRealtimeBarTimer();
            _tradesLock.Dispose();
        }

        private void CreateBarUpdateTimer(KlineIntervalType interval)
        {
            if (_isDisposed)
            {
                return;
            }

            DisposeRealtimeBarTimer();
            if ((int)interval > 86400)
            {
                _realtimeBarTimer = new Timer(1000d);
                return;
            }

            _realtimeBarTimer = new Timer((int)interval * 1000L);
            _realtimeBarTimer.Elapsed += OnRealtimeBarTimerElapsed;
            _realtimeBarTimer.Start();
        }

        private void DisposeRealtimeBarTimer()
        {
            if (_realtimeBarTimer == null)
            {
                return;
            }

            _realtimeBarTimer.Stop();
            _realtimeBarTimer.Elapsed -= OnRealtimeBarTimerElapsed;
            _realtimeBarTimer.Dispose();
            _realtimeBarTimer = null;
        }

        private void OnRealtimeBarTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Kline lastKline = _lastRealKline;
            if (!_checkIntervalFirstTime || _lastRealtimeBarTimeSeconds == 0 || lastKline == null || _viewModel.SocketStateChanged)
            {
                return;
            }

            long now = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow).Value;
            while (now - _lastRealtimeBarTimeSeconds > 2L * (int)lastKline.IntervalType)
            {
                DateTime start = DateTimeUtility.ConvertFromMilliseconds(lastKline.StartTime);
                start = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second);
                lastKline = _lastRealKline = new Kline
                {
                    IntervalType = lastKline.IntervalType,
                    ClosePrice = lastKline.ClosePrice,
                    OpenPrice = lastKline.ClosePrice,
                    LowPrice = lastKline.ClosePrice,
                    HighPrice = lastKline.ClosePrice,
                    Volume = decimal.Zero,
                    IsClosed = false,
                    StartTime = (DateTimeUtility.ConvertToMilliseconds(start) + (int)lastKline.IntervalType * 1000L).Value
                };
                _lastRealtimeBarTimeSeconds += (int)_lastRealKline.IntervalType;
                SendRealTimeBar(_lastSymbol, _lastRealKline, true);
            }
        }

        private void ProcessKey(string code, bool shiftPressed, bool controlPressed, bool altPressed, bool isKeyUp = false)
        {
            KeyModifiers modifiers = KeyModifiers.None;
            if (shiftPressed)
            {
                modifiers |= KeyModifiers.Shift;
            }

            if (controlPressed)
            {
                modifiers |= KeyModifiers.Control;
            }

            if (altPressed)
            {
                modifiers |= KeyModifiers.Alt;
            }

            Dispatcher.UIThread.Post(() =>
            {
                Key key = ConvertKeyByName(code);
                IWindow activeWindow = ProgramCore.DockingManager.ActiveWindow?.ActiveWindow;
                if (activeWindow != null)
                {
                    ProgramCore.HotKeysManager.Handle(activeWindow, new KeyEventArgs { KeyModifiers = modifiers, Key = key }, isKeyUp, false, false);
                }
            }, DispatcherPriority.Input);
        }

        private long AlignTime(long value, long step)
        {
            return value / step * step;
        }

        private bool ContainsTradeKey(Dictionary<TradeKey, TVProperties> trades, TradeKey? key)
        {
            if (key.HasValue && _viewModel.UsedSymbol != null && _viewModel.UsedTimeFrame.HasValue)
            {
                return trades.ContainsKey(key.Value);
            }

            return false;
        }

        private void HideDeals()
        {
            _viewModel.ChartBrowser?.ExecuteJavaScript("window.hideDeals();");
        }

        private WriteableBitmap DrawLogo(byte[] array)
        {
            using MemoryStream stream = new(array);
            WriteableBitmap bitmap = WriteableBitmap.Decode(stream);
            using RenderTargetBitmap target = new(bitmap.PixelSize, bitmap.Dpi);
            using DrawingContext context = target.CreateDrawingContext();
            using LogoDrawer drawer = new(array);
            context.Custom(drawer);
            ILockedFramebuffer buffer = bitmap.Lock();
            target.CopyPixels(new PixelRect(bitmap.PixelSize), buffer.Address, bitmap.PixelSize.Width * bitmap.PixelSize.Height * 4, bitmap.PixelSize.Width * 4);
            buffer.Dispose();
            return bitmap;
        }

        private void ShowDeal(Deal deal)
        {
            List<string> parts = new();
            Symbol symbol = deal.Symbol;
            IExchangeUserConnection connection = _viewModel?.ActiveConnection;
            if (connection == null || connection.GetUserConnection(symbol.Type)?.Status != ConnectionStatus.Connected || _viewModel == null)
            {
                return;
            }

            List<Trade> trades = connection.Account.GetDailyTrades(symbol) ?? new List<Trade>();
            int divider = symbol.Exchange == ExchangeType.GateIo ? 1000 : 100;
            long? open = DateTimeUtility.ConvertToMilliseconds(deal.OpenTime) / divider * divider;
            long? close = DateTimeUtility.ConvertToMilliseconds(deal.CloseTime) / divider * divider;
            close = close + divider;

            long buyVolume = 0;
            long buyQuantity = 0;
            long sellVolume = 0;
            long sellQuantity = 0;
            foreach (Trade trade in trades)
            {
                long? created = DateTimeUtility.ConvertToMilliseconds(trade.CreateTime);
                if (created < open || created > close)
                {
                    continue;
                }

                if (trade.Side == OrderSide.Buy)
                {
                    buyVolume += trade.Price * trade.Quantity;
                    buyQuantity += trade.Quantity;
                }
                else if (trade.Side == OrderSide.Sell)
                {
                    sellVolume += trade.Price * trade.Quantity;
                    sellQuantity += trade.Quantity;
                }
            }

            long buyVolumeAbs = Math.Abs(buyVolume);
            long buyQuantityAbs = Math.Abs(buyQuantity);
            long sellVolumeAbs = Math.Abs(sellVolume);
            long sellQuantityAbs = Math.Abs(sellQuantity);
            long openPrice = deal.Side == OrderSide.Buy
                ? buyQuantityAbs == 0 ? deal.OpenPriceLong : buyVolumeAbs / buyQuantityAbs
                : sellQuantityAbs == 0 ? deal.OpenPriceLong : sellVolumeAbs / sellQuantityAbs;
            long closePrice = deal.Side == OrderSide.Sell
                ? buyQuantityAbs == 0 ? deal.ClosePriceLong : buyVolumeAbs / buyQuantityAbs
                : sellQuantityAbs == 0 ? deal.ClosePriceLong : sellVolumeAbs / sellQuantityAbs;

            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.Direction))
            {
                parts.Add(deal.Side == OrderSide.Buy ? "long" : "short");
            }

            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.Duration))
            {
                TimeSpan duration = deal.CloseTime - deal.OpenTime;
                List<string> durationParts = new(4);
                if (duration.Days > 0)
                {
                    durationParts.Add($"{duration.Days}d");
                }

                if (duration.Hours > 0)
                {
                    durationParts.Add($"{duration.Hours}h");
                }

                if (duration.Minutes > 0)
                {
                    durationParts.Add($"{duration.Minutes}m");
                }

                durationParts.Add($"{duration.Seconds}s");
                parts.Add(string.Join(' ', durationParts));
            }

            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.FinRes))
            {
                string sign = deal.FinRes < decimal.Zero ? "-" : string.Empty;
                parts.Add($"{sign}${Math.Abs(deal.FinRes):0.##}");
            }

            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.PercentRes))
            {
                double percent = deal.Side == OrderSide.Buy ? 100d * closePrice / openPrice - 100d : 100d - 100d * closePrice / openPrice;
                parts.Add($"{percent:0.##}%");
            }

            if (parts.Count == 0)
            {
                return;
            }

            parts[0] = " " + parts[0];
            parts[^1] = parts[^1] + " ";
            string text = "^^" + string.Join("    ", parts);
            byte tickSizeCount = buyQuantityAbs == 0 || sellQuantityAbs == 0 ? deal.TickSizeCount : deal.Symbol.TickSizeCount;
            decimal openReal = Symbol.GetReal(openPrice, tickSizeCount);
            decimal closeReal = Symbol.GetReal(closePrice, tickSizeCount);
            _viewModel.ChartBrowser?.ExecuteJavaScript($"window.showDeal('{open}', '{close}', '{text}', '{openReal.ToString(CultureInfo.InvariantCulture)}', '{DateTimeUtility.ConvertToSeconds(deal.OpenTime).Value}','{closeReal.ToString(CultureInfo.InvariantCulture)}', '{DateTimeUtility.ConvertToSeconds(deal.CloseTime).Value}', '{deal.FinRes >= decimal.Zero}');");
        }

        private TVProperties CreateTradeMark(Trade trade, string theme)
        {
            TVProperties properties = new();
            properties.Properties = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "angle", Math.PI / 2 },
                { "sticker", (trade.Side == OrderSide.Sell ? "down-" : "up-") + theme },
                { "size", StickerSize },
                { "title", DateTimeUtility.ConvertToMilliseconds(trade.CreateTime).Value }
            };
            decimal price = trade.Symbol.GetRealPrice(trade.Price);
            long time = AlignTime(DateTimeUtility.ConvertToSeconds(trade.CreateTime).Value, (int)_viewModel.TimeFrame);
            properties.Points = new List<DrawingPoint> { new DrawingPoint(price, time) };
            properties.ToolName = "sticker";
            return properties;
        }

        private TradeKey? KeyByTrade(TVProperties properties)
        {
            if (_viewModel.UsedSymbol == null || !_viewModel.UsedTimeFrame.HasValue)
            {
                return null;
            }

            string sticker = properties.Properties["sticker"].ToString() ?? "up-";
            long price = (long)(properties.Points[0].Price / (_viewModel.UsedSymbol.TickSize * 10m));
            long time = properties.Points[0].Time / (int)_viewModel.UsedTimeFrame.Value;
            return new TradeKey(sticker.StartsWith("up-", StringComparison.OrdinalIgnoreCase), price, time);
        }

        private readonly struct TradeKey
        {
            public TradeKey(bool isBuy, long price, long time)
            {
                IsBuy = isBuy;
                Price = price;
                Time = time;
            }

            public bool IsBuy { get; }

            public long Price { get; }

            public long Time { get; }
        }
    }
}
