/*
 * Carries the outcome of a Windows Installer product scan: the products found and an error code.
 * Zero means success, and any other value marks the scan as failed.
 */
namespace TradeApp.Setup.BA.Common
{
    internal sealed class WindowsInstallerProductScanResult
    {
        internal const uint ErrorSuccess = 0;

        internal WindowsInstallerProductScanResult(
            System.Collections.Generic.IReadOnlyCollection<InstalledMsiProduct> products,
            uint errorCode)
        {
            Products = products;
            ErrorCode = errorCode;
        }

        internal System.Collections.Generic.IReadOnlyCollection<InstalledMsiProduct> Products { get; }

        internal uint ErrorCode { get; }

        internal bool IsSuccessful => ErrorCode == ErrorSuccess;
    }
}
