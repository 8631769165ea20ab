// Stand-in for WixToolset.Mba.Core (the WiX v4 bootstrapper API, not served here): the enumerations
// that TradeApp.Setup.BA reads, with only the values it names (plus Absent and None, which the
// stand-in engine needs to play a product that is not installed and a run without UI).
namespace WixToolset.Mba.Core
{
    public enum LaunchAction
    {
        Unknown,
        Uninstall,
        Install,
        Modify,
        Repair
    }

    public enum Display
    {
        None,
        Passive,
        Full
    }

    public enum LogLevel
    {
        Error,
        Verbose
    }

    public enum PackageState
    {
        Absent,
        Present,
        Superseded
    }

    public enum RelatedOperation
    {
        None,
        Downgrade
    }

    public enum Result
    {
        None,
        Ok,
        Cancel
    }
}
