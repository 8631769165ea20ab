using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace TradeApp;

public partial class App : Application
{
    /// <summary>
    /// Ключи цветов темы, к которым привязаны кисти ресурсов приложения
    /// </summary>
    private static readonly string[] ThemeBrushColorKeys =
    {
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
        "alpha_2",
        "alpha_3",
        "success_button_bg",
        "success_button_hover_bg"
    };

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // MainWindow.Instance is already the dock window (MainDockInstance from Program.cs)
        MainWindow.Instance.WindowStartupLocation = WindowStartupLocation.Manual;
        MainWindow.Instance.Position = new PixelPoint(
            Services.WindowPositionManager.MainPosition.X,
            Services.WindowPositionManager.MainPosition.Y);

        // Создаем обработчик уведомлений
        var notificationHandler = CreateNotificationHandler();

        // Register notification handler globally
        TradeApp.Services.NotificationManager.SetNotificationHandler(notificationHandler);

        // Подписка на событие появления окна для отображения уведомлений
        MainWindow.Instance.Opened += (_, _) =>
        {
            NotificationManager.Instance.SetHost(MainWindow.Instance);
            // Показываем последнее уведомление
            _ = NotificationService.ShowLastUnreadAsOverlayAsync();
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = MainWindow.Instance;
            desktop.Exit += OnExit;
        }

#if DEBUG
        this.AttachDeveloperTools();
#endif

        // Глобальный обработчик необработанных исключений (предотвращает краш)
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            LoggingService.Error($"UNHANDLED EXCEPTION: {e.Exception}");
            Console.WriteLine($"UNHANDLED EXCEPTION: {e.Exception}");
            LoggingService.Flush();
            e.Handled = true;
        };

        Program.AppCrashed += OnAppCrashed;

        base.OnFrameworkInitializationCompleted();

        // Загружаем и применяем сохранённую тему при запуске
        TradeApp.Services.ThemeService.Instance.LoadSavedTheme();

        // Force theme to Default on Windows
        if (OperatingSystem.IsWindows())
        {
            RequestedThemeVariant = ThemeVariant.Default;
        }
        
        // Subscribe to theme changes to save selection
        TradeApp.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;

        // Устанавливаем язык интерфейса
        var loc = LocalizationService.Instance;
        loc.SetLanguage("ru");
    }

    /// <summary>
    /// Создает кисти, цвет которых берётся из динамических ресурсов темы
    /// </summary>
    private IReadOnlyList<SolidColorBrush> BuildThemeBrushes()
    {
        return ThemeBrushColorKeys.Select(CreateThemeBrush).ToList();
    }

    private SolidColorBrush CreateThemeBrush(string colorKey)
    {
        var brush = new SolidColorBrush();
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
        return brush;
    }

    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        
        // === Регистрируем все TradeApp сервисы ===
        Program.RegisterAppServices(services);
        
        // === Регистрируем Avalonia-специфичные сервисы ===
        services.AddSingleton<NotificationAvaloniaServices>();
        
        // === DI: TerminalRuntime (singleton) ===
        services.AddSingleton<TradeApp.Services.TerminalRuntime>(sp =>
            TradeApp.Services.TerminalRuntime.GlobalInstance!);
        
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Создает обработчик уведомлений
    /// </summary>
    private static INotificationHandler CreateNotificationHandler()
    {
        var services = BuildServices();
        Program.Services = services;
        
        // Get notifications functions from tuple
        var (showNotification, showCustom) = 
            services.GetRequiredService<NotificationAvaloniaServices>().CreateNotificationFunctions();
        
        // Create notification handler
        return new NotificationHandler(showNotification, showCustom);
    }

    private static void OnAppCrashed(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // ControlledException → показываем диалог
                if (Program.GlobalException is ControlledException ce)
                {
                    FailureWindow.ShowCrashSimple($"CRASH: {message}", ce.ToContextString());
                }
                else if (Program.GlobalException != null)
                {
                    FailureWindow.ShowCrash(message, Program.GlobalException);
                }
                else
                {
                    FailureWindow.ShowCrash(message, null);
                }
            }
            // Любая ошибка: закрываем все окна и показываем диалог
            catch (Exception ex)
            {
                Console.WriteLine("FailureWindow error: " + ex);
                LoggingService.Error($"Dispatcher error in OnAppCrashed: {ex}", ex);
                // Закрываем все окна на случай, если MainWindow упал
                try
                {
                    if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                    {
                        lifetime.Shutdown();
                    }
                }
                catch (Exception shutdownEx)
                {
                    LoggingService.Error($"Dispatcher error in OnAppCrashed: {shutdownEx}", shutdownEx);
                }
            }
        });
    }

    private void OnThemeChanged(string theme)
    {
        var themeEnum = theme switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
        
        RequestedThemeVariant = themeEnum;
        
        // Принудительно обновляем темы во всех открытых окнах
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            foreach (var window in lifetime.Windows)
            {
                window.RequestedThemeVariant = themeEnum;
            }
        }
    }

    private void OnExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        ThemeService.Instance.ThemeChanged -= OnThemeChanged;

        LoggingService.End();
        LoggingService.Flush();
    }

}
/// <summary>
/// Триггер, срабатывающий когда оба значения > 0
/// Используется для BadgeBackground: оба > 0 → StaticResource "red", иначе "yellow"
/// </summary>
public class DualGreaterThanTrigger : IMultiValueConverter
{
    public object? Convert(System.Collections.Generic.IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values == null || values.Count != 2)
            return false;

        // Пробуем преобразовать оба значения в double
        bool can1 = TryToDouble(values[0], out double v1);
        bool can2 = TryToDouble(values[1], out double v2);

        // Если не удалось преобразовать - возвращаем false
        if (!can1 || !can2)
            return false;

        // Оба больше нуля - возвращаем "red", иначе "yellow" (будет разрешено в XAML)
        return v1 > 0 && v2 > 0 ? "red" : "yellow";
    }

    /// <summary>
    /// Преобразует значение в double
    /// </summary>
    private bool TryToDouble(object? value, out double result)
    {
        result = 0;
        if (value == null)
            return false;

        switch (value)
        {
            // Уже double/float - возвращаем как есть
            case double d:
                result = d;
                return true;
            case float f:
                result = f;
                return true;
            // int/long - конвертируем
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
        }

        // Пробуем Convert.ToDouble() для других числовых типов
        try
        {
            result = System.Convert.ToDouble(value);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
