/*
 * Reads up to two launch arguments, an integer and a pipe name, into static fields before starting
 * the Avalonia classic desktop lifetime, so code running afterwards can read them through
 * ParsedNumber and GetPipeName.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using System;

namespace Launcher;

sealed partial class Startup
{
    /// <summary>
    /// Stays -1 when the first argument is missing or isn't an integer.
    /// </summary>
    internal static int ParsedNumber = -1;
    private static string ParentProgressPipeName = "SplashProgressPipe";

    internal static string GetPipeName()
    {
        return ParentProgressPipeName;
    }

    private static void SetPipeName(string pipeName)
    {
        ParentProgressPipeName = pipeName;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length >= 1 && int.TryParse(args[0], out int parsedPid))
        {
            ParsedNumber = parsedPid;
        }
        // A missing, empty or whitespace-only second argument keeps the default pipe name.
        if (args.Length >= 2 && !string.IsNullOrWhiteSpace(args[1]))
        {
            SetPipeName(args[1]);
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
}
