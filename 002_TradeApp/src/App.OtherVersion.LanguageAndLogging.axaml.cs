using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace TradeApp
{
    public partial class App : Application
    {
        private static readonly ConfigurableLogger Log = new("App");

        private static readonly string[] BrushColorKeys =
        {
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
            "success_button_hover_bg",
            "success_button_pressed_bg",
            "button_alt_primary_bg",
            "button_alt_primary_bg_hover",
            "button_alt_primary_bg_pressed",
        };

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            Log.Info("=== OnFrameworkInitializationCompleted ===");

            TerminalsConnectedTracker.Instance.TerminalsConnectedCount.ObserveOn(AvaloniaScheduler.Instance)
                .Subscribe(number =>
                {
                    if (Current != null)
                    {
                        Current.Resources["ConnectedTerminals"] = number;
                    }
                });
            
            SetupLogging();
            SetupNotificationManager();
            ReactiveExceptionHandler.Init();
            base.OnFrameworkInitializationCompleted();
#if MUSIC || MUSIC2
#else
            _ = Task.Run(async () => await LocalUsageUploader.UploadIfNeeded());
#endif

#if MUSIC || MUSIC2
            OnMusicFinished();
#else
            OnTerminalStart();
#endif
        }

        public void ChangeLanguage(Language language)
        {
            var languageFile = $"{language}.axaml";
            Log.Info($"ChangeLanguage to {languageFile}");
            this.Resources.MergedDictionaries.Remove(this.Resources.MergedDictionaries[0]);
            var uri = new Uri($"avares://TradeApp/Resources/Localization/{languageFile}");
            var loadedDictionaryTwo = (ResourceDictionary)AvaloniaXamlLoader.Load(uri);
            this.Resources.MergedDictionaries.Insert(0,loadedDictionaryTwo);
        }

        private IReadOnlyList<SolidColorBrush> CreateColorBrushes()
        {
            var brushes = new List<SolidColorBrush>(BrushColorKeys.Length);
            foreach (var colorKey in BrushColorKeys)
            {
                brushes.Add(CreateDynamicColorBrush(colorKey));
            }
            return brushes;
        }

        private SolidColorBrush CreateDynamicColorBrush(string colorKey)
        {
            var brush = new SolidColorBrush();
            brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
            return brush;
        }

        private void SetupLogging()
        {
#if DEBUG
            Braroro.Terminal.Core.Logger.Sink = new Braroro.Terminal.Core.DebugTextLogger();
#endif
        }
        
        private void SetupNotificationManager()
        {
            Dispatcher.UIThread.UnhandledExceptionFilter += (_, args) =>
            {
                Log.Error($"Dispatcher.UnhandledException: {args.Exception}");
            };
            
            Dispatcher.UIThread.UnhandledException += (_, args) =>
            {
                Log.Error($"Dispatcher.UnhandledException - глобальный обработчик: {args.Exception}");
            };
        }

    }
}
