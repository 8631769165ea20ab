/*
 * Sets up and shuts down the desktop app, and keeps the services it uses in static fields so any
 * part of the program can reach them. Avalonia first loads the XAML, then removes the
 * data-annotation validator, shows the main window and checks the version file.
 * OnAppLoadingFinished then starts package or update handling in the background.
 * RebuildLogicEngine recreates the trading engine in a fixed order, because later steps are built
 * on the results of earlier ones. The rest of the class copies application files into the working
 * directory and adds named conditions to the condition service.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Media;
using HarfBuzzSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using Avalonia.Markup.Xaml;
using TradeApp.ViewModels;
using Avalonia.Win32;
using Newtonsoft.Json;
using TradeApp.Core.Converters;
using Newtonsoft.Json.Linq;

namespace TradeApp;

public partial class App : Application
{
   public             CoreService                  CoreService;
   public static      Random                       Random                           = new Random();
   public static      LogicEngineService           LogicEngineService;
   public static      ActionExecutorService        ActionExecutorService;
   public static      ChartGridOrderService        ChartGridOrderService;
   public static      BalanceLockService           BalanceLockService;
   public static      AppUpdater                   AppUpdater                       = new AppUpdater();
   public static      BotScriptService             BotScriptService;
   public static      WalletBalanceManager         WalletBalanceManager             = new WalletBalanceManager();
   public static      PriceTokenRepositoryService? PriceTokenRepositoryService;
   public static      TGMessageService             TelegramMessageService           = new TGMessageService();
   public static      LogicKernelService?          LogicKernelService;
   public static      SoundManager                 SoundManager                     = new SoundManager();
   public static      TgBotReceiver?               TgBotReceiver;
   public static      TgNotificiation?             TgNotification;
   public static      LogicOrderService            LogicOrderService                = new LogicOrderService();
   public static      LogicPositionService         LogicPositionService             = new LogicPositionService();
   public static      RealtimeApiService           RealtimeApiService               = new RealtimeApiService();
   public static      LogicTpSlService             LogicTpSlService                 = new LogicTpSlService();
   public static      AcceptableMessageFilter      AcceptableChannelBinanceSocketFilter;
   public static      AcceptableMessageFilter      AcceptableChannelBybitSocketFilter;
   public static      AcceptableMessageFilter      AcceptableChannelBybitV5SocketFilter;
   public static      BotTriggerService            AlertHandler                     = new BotTriggerService();
   public static      string                       Version                          = "0.2.6";
   public static      ControllerService            ControllerService                = new ControllerService();
   public static      TickTraderManager            TickTraderManager;
   public static      TPSLCheckerService           TPSLCheckerService               = new TPSLCheckerService();
   public static      PliczClicker                 PliczClicker;
   public static      BotSignalService             BotSignalService                 = new BotSignalService();
   public static      BotConditionService          BotConditionService              = new BotConditionService();
   public static      MiniGameManager              MiniGameManager                  = new MiniGameManager();
   public static      StrategyAutoTradingService   StrategyAutoTradingService       = new StrategyAutoTradingService();
   public static      LogicEngineCacheService      LogicEngineCacheService          = new LogicEngineCacheService();
   public static      BotChartsService             BotChartsService                 = new BotChartsService();
   public static      StrategyAutoTradingLogger    StrategyAutoTradingLogger         = new StrategyAutoTradingLogger();
   public static      LogicLimitTaskService        LogicLimitTaskService            = new LogicLimitTaskService();
   public static      PriceAlertService            PriceAlertService;
   public static      LogicMoveStopLossService     LogicMoveStopLossService         = new LogicMoveStopLossService();
   public static      LogicCloseOnTriggerService   LogicCloseOnTriggerService       = new LogicCloseOnTriggerService();
   public static      BotController                BotController                    = new BotController();
   public static      TranslationService           TranslationService;
   public static      NewsService                  NewsService                      = new NewsService();
   public static      EconomicCalendarNotifier     EconomicCalendarNotifier         = new EconomicCalendarNotifier();
   public static      CalendarReminderService      CalendarReminderService          = new CalendarReminderService();
   public static      PliczClickerService          PliczClickerService              = new PliczClickerService();

   /// <summary>
   /// Static initializers run in textual order, so Pepelac must stay declared above the three
   /// managers that take it as a constructor argument; moved below them, they would receive null.
   /// </summary>
   public static      PepelacControlManager         Pepelac                          = new PepelacControlManager();
   public static      PepelacFilterManager          PepelacFilterManager             = new PepelacFilterManager();
   public static      PepelacMonitorManager         PepelacMonitorManager            = new PepelacMonitorManager(Pepelac);
   public static      PepelacAutoBalanceManager     PepelacAutoBalanceManager        = new PepelacAutoBalanceManager(Pepelac);
   public static      PepelacStateMachineManager    PepelacStateMachineManager       = new PepelacStateMachineManager(Pepelac);
   public static      PepelacMultiStateMachine      PepelacMultiStateMachine         = new PepelacMultiStateMachine();
   public static      PepelacTemplateManager        PepelacTemplateManager           = new PepelacTemplateManager();
   public static      PepelacMultiStateManager      PepelacMultiStateManager         = new PepelacMultiStateManager();
   public static      CustomTakeProfitManager       CustomTakeProfitManager          = new();
   public static      CustomStopLossManager         CustomStopLossManager            = new();

   public static      LogicConditionService?         LogicConditionService;
   
   public static      AgentConfigService?            AgentConfigService;
   public static      AgentTriggerService?           AgentTriggerService;
   public static      AgentExecutionService?         AgentExecutionService;
   public static      AgentPipelineService?          AgentPipelineService;
   
   public static      McpServerService?              McpServerService;
   public static      ConfigConverter?              ConfigConverter;
   public static      ConfigParserService           ConfigParserService              = new ConfigParserService();

   /// <summary>
   /// OnAppClosing reads this field without a null check, so it has to be assigned before the app
   /// can close.
   /// </summary>
   public static      BacktestService               BacktestService                  = null!;
   public static      ProfitLossCounterService?      ProfitLossCounterService;

   /// <summary>
   /// Brushes are produced in this order, so a brush's index in CreateThemeBrushes matches its
   /// position here; repeated keys such as "red" or "primary" each yield a separate brush bound to
   /// the same resource.
   /// </summary>
   private static readonly string[] ThemeBrushColorKeys =
   {
      "red", "primary", "primary_hov", "primary_act", "popup_border", "main_bg", "popup_bg_2", "main_bg",
      "tooltip_bg", "alpha_1", "alpha_2", "input_active_bg", "primary", "red", "alpha_3", "primary",
      "dropdown_bg", "dropdown_border", "divider_border", "alpha_1", "alpha_2", "main_bg", "primary",
      "green", "yellow", "red", "scroll_bg"
   };


   public static event Action? OnBotsRunningChanged;
   public static event Action<bool>? OnUpdateAvailable;

   public static bool UseNewIndexerView { get; set; }


   public override void Initialize()
   {
      AvaloniaXamlLoader.Load(this);
   }

   public override void OnFrameworkInitializationCompleted()
   {
      // Runs before the main window is built, so none of its bindings are set up while the
      // validator is still registered.
      DisableAvaloniaDataAnnotationValidation();

      // Only a classic desktop lifetime gets a main window and the minimal-version check; under
      // any other lifetime both are skipped.
      if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
      {
         desktop.MainWindow = new MainWindow();

         desktop.MainWindow.Show();

         AppUpdater.CheckMinimalVersionFile();
      }

      base.OnFrameworkInitializationCompleted();
   }

   /// <summary>
   /// Creates the theme brushes, each bound to its named colour resource
   /// </summary>
   public IReadOnlyList<SolidColorBrush> CreateThemeBrushes()
   {
      // Yields one brush per key, 27 in all, in array order.
      return ThemeBrushColorKeys.Select(CreateResourceBrush).ToList();
   }

   private SolidColorBrush CreateResourceBrush(string colorKey)
   {
      SolidColorBrush brush = new SolidColorBrush();
      // Binding to the resource observable rather than copying the colour once means the brush
      // follows later changes to that resource, such as a theme switch.
      brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
      return brush;
   }

   /// <summary>
   /// This method should be called when the app has finished loading
   /// </summary>
   public static void OnAppLoadingFinished()
   {
      // Both tasks are discarded and run alongside the directory check below; ArgsHandler catches
      // and saves its own exceptions, so nothing here waits on or observes them.
      _ = ArgsHandler();

      _ = CheckVersion();

      if (!Directory.Exists(Static.ResourcesDir))
      {
         Directory.CreateDirectory(Static.ResourcesDir);
      }
   }

   /// <summary>
   /// This method should be called when the app is about to close
   /// </summary>
   public static void OnAppClosing()
   {
      // Stopping the backtest service in case it was running during exit
      if (BacktestService.BacktestProgress.CurrentRunningBacktestCount > 0)
      {
         // Cancellation is dispatched only when at least one backtest is still counted as running.
         BacktestService.DispatchCancelingBacktests();
      }
   }

   public static void RebuildLogicEngine()
   {

      // Condition locks are recreated first, so the alerts generated next and the engine build
      // have fresh locks to work with.
      LogicEngineCacheService.ConditionLocks.CreateConditionLocks();

      PriceAlertService.GenerateBulk();

      // The engine has to be built before ChartGridOrderService below, which is constructed from
      // it.
      LogicEngineService.Build();
      // Sets a flag for the account to be reloaded and clears account state, so no data from the
      // previous engine carries over.
      GrabService.ReloadAccount = true;
      AccountService.ClearState();

      // A new executor and a fresh parse of both message filters on every rebuild, so nothing from
      // the previous configuration survives.
      ActionExecutorService = new ActionExecutorService();
      AcceptableMessageFilter.Parse();
      ChartObjectAcceptableMessageFilter.Parse();

      ChartGridOrderService = new ChartGridOrderService(LogicEngineService);
      BalanceLockService    = new BalanceLockService();

      AppSettings settings   = AppSettings.Instance;
      // Only the bot settings at index 0 are read; when there are none, the balance-lock step is
      // skipped.
      BotSettings? botConfig = settings.BotSettings.GetValueOrDefault(0);

      if (botConfig != null)
      {
         if (botConfig.BotBalanceLock)
         {
            // The configured maximum is cast to decimal before locking, and the account is
            // refreshed straight afterwards so it reflects the lock.
            BalanceLockService.LockAll((decimal)botConfig.MaxUsdAmountToLock);
            RealtimeApiService.UpdateAccount();
         }
      }

      BalanceStorage.Instance.Update();

      // Script 0 is recreated first, then the existing scripts are recreated against the rebuilt
      // services.
      BotScriptService.CreateNewScript(0, true);
      BotScriptService.RecreateCurrentScripts();
   }

   private static async Task ArgsHandler()
   {
      try
      {
         // A relative name, so it is resolved against the current working directory, not the
         // binary directory.
         string packageFileName = "package.json";

         if (File.Exists(packageFileName))
         {
            ViewModelManager.GetVM<NotificationsLogVM>().IsGetUpdateNotification = true;

            // A package file switches the app into package mode; without one, the updater check
            // below runs instead.
            string text = await File.ReadAllTextAsync(packageFileName);

            PackageInfo packageInfo             = JsonConvert.DeserializeObject<PackageInfo>(text);

            if (packageInfo != null)
            {
               string[] splitted = Version.Split('.');
               if (splitted.Length > 2)
               {
                  Version =  string.Join('.', splitted[0], splitted[1], splitted[2]);
               }

               // The colourless flag is copied into the settings and saved only while a package
               // file is present.
               if (AppColors.IsColorless)
               {
                  AppSettings.Instance.IsColorless = true;
                  await AppSettings.Instance.SaveSettingsAsync();
               }



               if (!Directory.Exists(Static.ExDownload))
               {
                  Directory.CreateDirectory(Static.ExDownload);
               }
            }
         }
         else
         {
            // The updater check is skipped when AppColors says to ignore the updater source.
            if (!AppColors.IgnoreUpdaterSource)
            {
               await AppUpdater.CheckIteration();

            }
         }
      }
      catch (Exception ex)
      {
         // Any failure, from reading, deserializing or saving, is recorded here and not rethrown,
         // since callers discard the task.
         TradeApp.Core.ExceptionHandler.ExceptionHandler.Instance.Save(ex, customData: "in app");
      }
   }


   public static void ExpandAppFiles()
   {
      // Copies from the binary directory into the working directory, overwriting files; the
      // strategy and terminal-action files in the binary directory are left out.
      string? binDir   = AppDomain.CurrentDomain.BaseDirectory;
      string? rootDir  = Directory.GetCurrentDirectory();

      CopyFilesRecursively(binDir, rootDir, fileIgnore: new[]
      {
            Path.Combine(binDir, Static.StrategyFile),
            Path.Combine(binDir, Static.TerminalActions)
         },
                           excludedSubstrings: Array.Empty<string>());
   }

   static void CopyFilesRecursively(string sourcePath, string targetPath, string[] fileIgnore, string[] excludedSubstrings)
   {
      try
      {
         var sourceDirInfo = new DirectoryInfo(sourcePath);
         // A missing source directory ends this branch quietly; every exception is swallowed too,
         // so a failure stops the copy partway and keeps whatever was already copied.
         if (!sourceDirInfo.Exists) // nothing to copy here
            return;

         foreach (var filePath in Directory.GetFiles(sourcePath))
         {
            // Substring exclusion ignores case and is tested against the full file path.
            if (excludedSubstrings.Any(s => filePath.Contains(s, StringComparison.OrdinalIgnoreCase)))
               continue;

            var fileName = Path.GetFileName(filePath);
            var dest     = Path.Combine(targetPath, fileName);

            // Unlike the exclusion above, this match is case-sensitive and checks whether the full
            // path contains an ignore entry, so an entry built from binDir only matches at that
            // exact location.
            bool isIgnored = fileIgnore.Any(localPath => filePath.Contains(localPath));

            if (isIgnored)
               continue;

            // The third argument overwrites any existing destination file.
            File.Copy(filePath, dest, true);
         }

         // Копируем подпапки рекурсивно
         var directories = Directory.GetDirectories(sourcePath);
         foreach (var directory in directories)
         {
            // Directories whose full path contains any entry of Static.ToExcludeDirs are skipped
            // along with everything beneath them.
            if (ContainsAny(directory, Static.ToExcludeDirs))
               continue;

            var dirName = new DirectoryInfo(directory).Name;
            var dest    = Path.Combine(targetPath, dirName);

            if (!Directory.Exists(dest))
               Directory.CreateDirectory(dest);

            // Recursion passes the same ignore lists down, so they apply at every depth.
            CopyFilesRecursively(directory, dest, fileIgnore, excludedSubstrings);
         }
      }
      catch
      {
         // ignored
      }
   }

   /// <summary>
   /// Case-sensitive substring test that returns true at the first match; an empty values array
   /// gives false.
   /// </summary>
   public static bool ContainsAny(string str, string[] values)
   {
      bool result = false;

      foreach (string value in values)
      {
         if (str.Contains(value))
         {
            result = true;
            break;
         }
      }


      return result;
   }


   private void DisableAvaloniaDataAnnotationValidation()
   {
      // Get an array of plugins to remove
      var dataValidationPluginsToRemove =
         BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

      // remove each entry found
      foreach (var plugin in dataValidationPluginsToRemove)
      {
         // The plugins are collected with ToArray first, so the list is not changed while it is
         // being enumerated.
         BindingPlugins.DataValidators.Remove(plugin);
      }
   }

   public static bool AddNewCondition(string expression, CancelBots bots, string id)
   {
      bool result = false;

      // With no condition service, the empty list lets the duplicate check pass, and the null
      // check below then returns false.
      List<CoreConditionSetting> conditions = LogicConditionService? .Settings ?? new List<CoreConditionSetting>();

      // Names are compared with case-sensitive Equals, so an id that differs only in case counts
      // as new.
      if (conditions.Any(x => x.ConditionName.Equals(id)))
         return false;

      if (LogicConditionService != null)
      {
         // Each added condition gets the fixed tip "TG", an orange colour and a label built from
         // the id, along with the given bots to cancel.
         CoreConditionSetting newdata = new()
         {
            ConditionName = id,
            Expression    = expression,
            TipName       = "TG",
            Values        = $"Сигнал {id}",
            ColorHex      = "#FFFF8C00",
            CancelBots    = bots
         };

         LogicConditionService.AddSettings(newdata);
         result = true;
      }

      return result;
   }
}
