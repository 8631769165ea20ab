/*
 * Starts the splash process by reading an optional parent process id and pipe name from the
 * command line into static fields, then launching the Avalonia desktop app.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace SplashLauncher
{
    internal sealed partial class SplashBootstrap
    {
        /// <summary>
        /// Stays -1 when the first argument is missing or not an integer.
        /// </summary>
        internal static int ParentProcessId = -1;
        private static string SplashProgressPipeName = "SplashProgressPipe";

        internal static string GetPipeName()
        {
            return SplashProgressPipeName;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Parse optional args: {parentPid} {pipeName}
            if (args.Length >= 1 && int.TryParse(args[0], out var pid))
            {
                ParentProcessId = pid;
            }
            // A blank or whitespace second argument keeps the default pipe name.
            if (args.Length >= 2 && !string.IsNullOrWhiteSpace(args[1]))
            {
                SplashProgressPipeName = args[1];
            }

            // Both fields are set before the app starts, so GetPipeName already returns the final
            // name.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
    }
}
