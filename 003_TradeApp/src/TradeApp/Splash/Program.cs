using System;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;

namespace TradeApp.Splash;

sealed partial class Program
{
    /// <summary>
    /// Stays -1 when no numeric first argument is given, so -1 means no parent process ID was
    /// supplied.
    /// </summary>
    internal static int ParentID = -1;
    internal static string PipeName { get; private set; } = "SplashProgressPipe";

    [STAThread]
    public static void Main(string[] args)
    {
        ReadArguments(args);
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    internal static void ReadArguments(string[] args)
    {
        // Read command flags
        // Usage: preloader.exe <parentPID> [pipeName]
        if (args.Length >= 1 && int.TryParse(args[0], out int pid))
            ParentID = pid;

        // A blank or whitespace second argument keeps the default pipe name.
        if (args.Length >= 2 && !string.IsNullOrWhiteSpace(args[1]))
            PipeName = args[1];
    }
}
