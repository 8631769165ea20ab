using System.Diagnostics;
using System.Globalization;
using TradeApp.Core.Configuration;

namespace TradeApp.TCL;

/// <summary>
/// Reads the arguments the terminal gives itself on restart (ProgramCore.RestartApplication,
/// ConfigurationFile, the settings controls): "/restart:::pid", and the configuration operation
/// ("/layout_path:::path", "/layout_reset" with the sign-in it keeps, "/tv_layout_path:::path" with
/// the profile binding),
/// which waits in Program until the profile is loaded; then starts the terminal as Main does
/// without arguments.
/// </summary>
internal static class Interpreter
{
    internal static void IntrepretateCmdLine(string[] args)
    {
        Apply(args);
        AppGlobal.StartWithShowLoginWindow("default");
    }

    /// <summary>
    /// Sets Program's start-up values from the arguments. Unknown arguments are ignored; a
    /// malformed configuration operation throws ArgumentException.
    /// </summary>
    internal static void Apply(string[] args)
    {
        var operation = CryptoProfileOperation.Parse(args);
        if (operation is not null)
            Program.DeferCryptoStartupOperation(operation);

        foreach (var argument in args)
        {
            var values = argument.Split(":::", 2, StringSplitOptions.None);
            switch (values[0].ToLowerInvariant())
            {
                case "/restart":
                    Program.IsRestarted = true;
                    if (values.Length == 2 && int.TryParse(values[1], NumberStyles.None, CultureInfo.InvariantCulture, out var processId))
                        WaitForExit(processId);
                    break;
                case "/tv_layout_path":
                    Program.UseTradingViewChartsAfterRestart = true;
                    break;
                case "/layout_reset":
                    // The settings control keeps the sign-in across the reset:
                    // "/layout_reset:::autoLogin:::login:::encryptedPassword".
                    var signIn = argument.Split(":::");
                    if (signIn.Length == 4)
                    {
                        Program.RestoredIsAutologin = bool.TryParse(signIn[1], out var autoLogin) ? autoLogin : null;
                        Program.RestoredLogin = signIn[2];
                        Program.RestoredPassword = signIn[3];
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The instance that asked for the restart must have let go of its databases first.
    /// </summary>
    private static void WaitForExit(int processId)
    {
        if (processId == Environment.ProcessId)
            return;

        try
        {
            using var process = Process.GetProcessById(processId);
            process.WaitForExit();
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
    }
}
