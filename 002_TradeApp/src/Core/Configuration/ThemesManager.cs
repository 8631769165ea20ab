/*
 * Keeps the application, DOM and chart colour schemes in step with the stored general
 * configuration and tells subscribers when each one changes. UpdateTheme dispatches on the
 * provider kind. The application path requests the Avalonia theme variant, refreshes colour and
 * notification brushes and raises OnAppThemeChanged. The DOM and chart paths either push the
 * configured theme into static view-model defaults or look up a resource dictionary, then raise
 * their own events. The constructor hooks Application.Current's ActualThemeVariantChanged and
 * Dispose unhooks it; in between, a flag stored by each application-theme update decides whether a
 * variant change re-initializes the application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.Configuration
{
    internal sealed class ThemesManager : IDisposable
    {
        /// <summary>
        /// Расширение файла темы для DOM
        /// </summary>
        internal const string DOMThemeExtension = "*.vtd";
        /// <summary>
        /// Расширение файла темы для чарта
        /// </summary>
        internal const string VChartThemeExtension = "*.vts";

        #region Private fields

        /// <summary>
        /// Copied from the last UpdateAppTheme call; while false, every actual theme variant change
        /// calls Application.Initialize.
        /// </summary>
        private bool _isInitialize;

        private EventHandler? _onAppThemeChanged;

        private EventHandler<DOMThemeChangedEventArgs>? _onDomThemeChanged;

        private EventHandler<ChartThemeChangedEventArgs>? _onChartThemeChanged;

        private bool _disableChangeTheme = false;

        #endregion

        #region Class events

        #region Interface events implementation

        /// <summary>
        /// Событие: Смена цветовой схемы приложения
        /// </summary>
        public event EventHandler? OnAppThemeChanged
        {
            // Removing a handler that was never added leaves the field unchanged, because
            // Delegate.Remove then returns the original list.
            add => _onAppThemeChanged = (EventHandler?)Delegate.Combine(_onAppThemeChanged, value);
            remove => _onAppThemeChanged = (EventHandler?)Delegate.Remove(_onAppThemeChanged, value);
        }

        /// <summary>
        /// Событие: Смена цветовой схемы DOM
        /// </summary>
        public event EventHandler<DOMThemeChangedEventArgs>? OnDOMThemeChanged
        {
            add => _onDomThemeChanged = (EventHandler<DOMThemeChangedEventArgs>?)Delegate.Combine(_onDomThemeChanged, value);
            remove => _onDomThemeChanged = (EventHandler<DOMThemeChangedEventArgs>?)Delegate.Remove(_onDomThemeChanged, value);
        }

        /// <summary>
        /// Событие: Смена цветовой схемы чартов
        /// </summary>
        public event EventHandler<ChartThemeChangedEventArgs>? OnChartThemeChanged
        {
            add => _onChartThemeChanged = (EventHandler<ChartThemeChangedEventArgs>?)Delegate.Combine(_onChartThemeChanged, value);
            remove => _onChartThemeChanged = (EventHandler<ChartThemeChangedEventArgs>?)Delegate.Remove(_onChartThemeChanged, value);
        }

        public bool DisableThemeChangeEvent
        {
            get => _disableChangeTheme;
            set => _disableChangeTheme = value;

        }

        #endregion

        #endregion

        #region Public and private methods

        /// <summary>
        /// Needs a running Application; the subscribed handler keeps this instance reachable from
        /// the application until Dispose detaches it.
        /// </summary>
        public ThemesManager()
        {
            Application.Current!.ActualThemeVariantChanged += OnActualThemeVariantChanged;
        }

        /// <summary>
        /// Освобождает управляемые ресурсы
        /// </summary>
        public void Dispose()
        {
            // Skips detaching when no current application exists instead of throwing.
            if (Application.Current is not null)
            {
                Application.Current!.ActualThemeVariantChanged -= OnActualThemeVariantChanged;
            }
        }

        /// <summary>
        /// Возвращает объект цветовой схемы приложения
        /// </summary>
        /// <param name="theme">Объект, определяющий тип цветовой схемы приложения</param>
        /// <returns><see cref="IThemeVariantProvider"/></returns>
        internal static IThemeVariantProvider? GetResources(ThemeType theme)
        {
            // TryGetValue leaves res null when no dictionary matches the converted variant, so
            // callers must handle a null result.
            Application.Current!.Resources.ThemeDictionaries.TryGetValue(ConfigManager.GetAvaloniaTheme(theme), out var res);

            return res;
        }

        /// <summary>
        /// Возвращает объект цветовой схемы DOM
        /// </summary>
        /// <param name="theme">Объект, определяющий тип цветовой схемы DOM</param>
        /// <returns><see cref="IThemeVariantProvider"/></returns>
        internal static IThemeVariantProvider? GetResources(DOMThemeType theme)
        {
            Application.Current!.Resources.ThemeDictionaries.TryGetValue(ConfigManager.GetAvaloniaTheme(theme), out var res);

            return res;
        }

        /// <summary>
        /// Обновляет текущую цветовую схему
        /// </summary>
        /// <param name="provider">Тип цветовой схемы</param>
        internal void UpdateTheme(ThemesProviderType provider, bool isInitialize = false)
        {
            // App is paired with default, so any unlisted provider value updates the application
            // theme; isInitialize only matters on that path.
            switch (provider)
            {
                case ThemesProviderType.App:
                default:
                    UpdateAppTheme(isInitialize);
                    break;
                case ThemesProviderType.DOM:
                    UpdateDOMTheme();
                    break;
                case ThemesProviderType.Chart:
                    UpdateChartTheme();
                    break;
            }
        }

        private void OnActualThemeVariantChanged(object? sender, EventArgs a)
        {
            if (!_isInitialize) Application.Current!.Initialize();
        }

        private void UpdateAppTheme(bool isInitialize)
        {
            // Stored before the variant is requested, since that assignment can raise
            // ActualThemeVariantChanged and the handler reads this flag.
            _isInitialize = isInitialize;

            // A missing configured theme falls back to Obsidian.
            var variant = ConfigManager.GetAvaloniaTheme(ProgramCore.ConfigManager.General.Theme ?? ThemeType.Obsidian);

            Application.Current!.RequestedThemeVariant = variant;

            // Refreshed after the new variant is requested and before listeners run, so handlers
            // observe the updated state.
            ColorsUtility.Init();
            UserNotification.InitBrushes();

            _onAppThemeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateDOMTheme()
        {
            // Falls back to Obsidian when no DOM theme is configured, then notifies listeners with
            // empty arguments.
            DomViewModel.UpdateDefaultTheme(ProgramCore.ConfigManager.General.DOMTheme ?? DOMThemeType.Obsidian);

            _onDomThemeChanged?.Invoke(this, new());
        }

        private void UpdateChartTheme()
        {
            // TradingView charts receive the resource dictionary for the configured chart theme,
            // Dark by default, which is null when none matches; other charts get VChartTheme,
            // Asphalt by default, set as a static default, and a null provider in the event.
            if (ProgramCore.ConfigManager.Chart.TradingViewCharts)
            {
                var theme= ProgramCore.ConfigManager.General.ChartTheme ?? ChartThemeType.Dark;
                Application.Current!.Resources.ThemeDictionaries.TryGetValue(ConfigManager.GetAvaloniaTheme(theme), out var res);

                _onChartThemeChanged?.Invoke(this, new((IThemeVariantProvider?)res));
            }
            else
            {
                ChartViewModelNew.UpdateDefaultTheme(ProgramCore.ConfigManager.General.VChartTheme ?? VChartThemeType.Asphalt);
                _onChartThemeChanged?.Invoke(this, new(null));
            }
        }

        #endregion
    }
}
