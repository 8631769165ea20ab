/*
 * Stores an optional single integer argument in StartupValue, then starts the Avalonia desktop app
 * with all arguments.
 */
using System;
using Avalonia;

namespace App.Desktop;
internal sealed partial class Program
{
    /// <summary>
    /// Stays -1 unless exactly one argument parses as an integer: "7" gives 7, while "x" or two
    /// arguments leave -1.
    /// </summary>
    internal static int StartupValue = -1;

    [STAThread]
    public static void Main(string[] @as)
    {
        if(@as.Length == 1)
        {
            int bj;
            if(int.TryParse(@as[0], out bj))
            {
                StartupValue = bj;
            }
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(@as);
    }
}
