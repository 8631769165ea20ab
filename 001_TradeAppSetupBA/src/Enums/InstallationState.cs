/*
 * Product and apply states, from initializing through applied or failed; Initializing is the
 * default.
 */
namespace TradeApp.Setup.BA.Enums
{
    public enum InstallationState
    {
        Initializing,
        Present,
        NotPresent,
        Newer,
        Applying,
        Applied,
        Failed
    }
}
