using TradeApp.Splash;

namespace Common;

/// <summary>
/// What the splash window reads of its start: the parent process and the pipe to listen on.
/// </summary>
internal static class Launcher
{
    /// <summary>
    /// The parent process ID, -1 when none was given.
    /// </summary>
    internal static int StartupCode
    {
        get => Program.ParentID;
        set => Program.ParentID = value;
    }

    internal static string GetPipeName()
    {
        return Program.PipeName;
    }
}
