/*
 * Modes the setup can run in; Undefined, as the first member, is the default value.
 */
namespace TradeApp.Setup.BA.Enums
{
    public enum InstallationMode
    {
        Undefined,
        Install,
        Uninstall,
        Repair,
        Cancel,
        Downgrade
    }
}
