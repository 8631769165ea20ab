using System;
using Avalonia;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Models.Notification;

namespace TradeApp;

#pragma warning disable IDE1006

/// <summary>
/// Основная точка входа приложения, отвечающая за обработку аргументов командной строки и запуск приложения.
/// </summary>
public static class Program
{
    [STAThread] // требуется для Avalonia
    public static void Main(string[] args)
    {
        // Any argument at all is handed to the command interpreter. The login window opens only
        // when no arguments are given.
        if (args.Length > 0)
            TCL.Interpreter.IntrepretateCmdLine(args);
        else
            AppGlobal.StartWithShowLoginWindow("default");
    }

    /// <summary>
    /// The assembly name, as avares:// addresses of the program's own resources use it.
    /// </summary>
    internal const string DefaultAppName = "TradeApp";

    /// <summary>
    /// The Windows rendering mode chosen by the environment (RenderTuning), null for Avalonia's own.
    /// </summary>
    internal static Win32RenderingMode? VideoMode => RenderTuning.VideoMode;

    /// <summary>
    /// This process was started by RestartApplication ("/restart:::pid").
    /// </summary>
    internal static bool IsRestarted { get; set; }

    /// <summary>
    /// A layout database to open instead of the profile's layout.db; null opens the default one.
    /// </summary>
    internal static string? StartupLayoutPath { get; set; }

    /// <summary>
    /// The restart was asked for to turn on the TradingView charts ("/tv_layout_path:::path").
    /// </summary>
    internal static bool UseTradingViewChartsAfterRestart { get; set; }

    internal static string? RestoredLogin { get; set; }

    internal static string? RestoredPassword { get; set; }

    internal static bool? RestoredIsAutologin { get; set; }

    /// <summary>
    /// Notices raised before the logger exists; ProgramCore writes them once it has started logging.
    /// </summary>
    internal static List<LoggerItem> LoggerItems { get; } = [];

    private static CryptoProfileOperation? _cryptoStartupOperation;

    internal static string GetLocalAppDataFolder()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), DefaultAppName);

    internal static void ClearRestored()
    {
        RestoredLogin = null;
        RestoredPassword = null;
        RestoredIsAutologin = null;
    }

    /// <summary>
    /// The configuration operation that the command line asked for, when it belongs to the given
    /// profile (an operation bound to another account is not returned).
    /// </summary>
    internal static CryptoProfileOperation? GetCryptoStartupOperation(CryptoProfilePaths profile)
    {
        var operation = _cryptoStartupOperation;
        return operation is not null && (operation.AccountKey is null || string.Equals(operation.AccountKey, profile.AccountKey, StringComparison.Ordinal))
            ? operation
            : null;
    }

    /// <summary>
    /// Keeps an operation asked for before the profile is loaded; ApplyCryptoStartupOperation runs it.
    /// </summary>
    internal static void DeferCryptoStartupOperation(CryptoProfileOperation operation)
        => _cryptoStartupOperation = operation;

    /// <summary>
    /// Runs the pending operation on the signed-in profile, once.
    /// </summary>
    internal static void ApplyCryptoStartupOperation()
    {
        var operation = GetCryptoStartupOperation(ProgramCore.SavingManager.CryptoProfile.Current);
        _cryptoStartupOperation = null;
        if (operation is not null)
            ProgramCore.SavingManager.ProfileFiles.ApplyStartupOperation(operation);
    }

    /// <summary>
    /// Runs the pending operation on the one settings folder of the other products, once, before
    /// the settings are read.
    /// </summary>
    internal static void ApplyStartupOperation(string settingsPath)
    {
        var operation = _cryptoStartupOperation;
        _cryptoStartupOperation = null;
        if (operation is not null)
            CryptoProfileFileOperations.ApplyStartupOperation(operation, settingsPath,
                (state, exception) => ProgramCore.LogManager.Logging(AppNotification.CryptoSettingsFileOperation, state, exception));
    }

    internal sealed record LoggerItem(AppNotification Notification, Exception? Exception = null, object[]? LoggingArgs = null);
}
