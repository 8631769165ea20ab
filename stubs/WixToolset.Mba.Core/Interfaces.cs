// Stand-in for WixToolset.Mba.Core (the WiX v4 bootstrapper API, not served here): what the
// bootstrapper application asks of the engine (the host program that loads it), and the command
// line the engine hands it. Written from TradeApp.Setup.BA's calls only.
namespace WixToolset.Mba.Core
{
    public interface IEngine
    {
        void CloseSplashScreen();

        void Detect();

        void Plan(LaunchAction action);

        void Apply(IntPtr hwndParent);

        void Quit(int exitCode);

        void Log(LogLevel level, string message);

        string GetVariableString(string name);

        void SetVariableString(string name, string value, bool formatted);

        string FormatString(string format);
    }

    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }

        Display Display { get; }

        string CommandLine { get; }
    }

    /// <summary>What the engine holds of the application it loaded.</summary>
    public interface IBootstrapperApplication
    {
    }
}
