/*
 * Immutable outcome of an installation safety check: Safe() carries no message and Unsafe()
 * carries the text to show, and the private constructor keeps IsSafe and ErrorMessage consistent.
 */
namespace TradeApp.Setup.BA.Common
{
    internal sealed class InstallationSafetyResult
    {
        private InstallationSafetyResult(bool isSafe, string? errorMessage)
        {
            IsSafe = isSafe;
            ErrorMessage = errorMessage;
        }

        internal bool IsSafe { get; }

        internal string? ErrorMessage { get; }

        internal static InstallationSafetyResult Safe() => new InstallationSafetyResult(true, null);

        internal static InstallationSafetyResult Unsafe(string errorMessage) => new InstallationSafetyResult(false, errorMessage);
    }
}
