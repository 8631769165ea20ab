/*
 * Reasons a system is judged incompatible: not 64-bit, or an old system.
 */
namespace TradeApp.Setup.BA.Common
{
    public enum SystemCompatibilityError
    {
        IsNot64Bit,
        OldSystem
    }
}
