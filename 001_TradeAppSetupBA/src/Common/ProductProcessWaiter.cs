/*
 * Blocks until running copies of the product's main and preloader executables in a given folder
 * have exited, waiting for the main executable first. Processes are matched by name, then
 * confirmed by comparing full module paths without regard to case, so a program with the same name
 * elsewhere is left alone. Problems go to the engine log instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using WixToolset.Mba.Core;

namespace TradeApp.Setup.BA.Common
{
    internal static class ProductProcessWaiter
    {
        internal static void WaitForExit(
            string installationDirectory,
            InstallerProductIdentity identity,
            IEngine engine)
        {
            // Without a folder or an identity there is nothing to match, so it returns at once.
            if (string.IsNullOrWhiteSpace(installationDirectory) || identity == null)
            {
                return;
            }

            WaitForExecutable(Path.Combine(installationDirectory, identity.MainExecutableName), engine);
            WaitForExecutable(Path.Combine(installationDirectory, identity.PreloaderExecutableName), engine);
        }

        private static void WaitForExecutable(string executablePath, IEngine engine)
        {
            string fullExecutablePath;
            try
            {
                fullExecutablePath = Path.GetFullPath(executablePath);
            }
            catch (Exception ex)
            {
                engine.Log(LogLevel.Error, ex.Message);
                return;
            }

            string processName = Path.GetFileNameWithoutExtension(fullExecutablePath);
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    string? modulePath;
                    // Reading MainModule can fail, for example for a process that has just exited
                    // or cannot be accessed. Such processes are logged at verbose level and
                    // skipped.
                    try
                    {
                        modulePath = Path.GetFullPath(process.MainModule.FileName);
                    }
                    catch (Exception ex)
                    {
                        engine.Log(LogLevel.Verbose, ex.Message);
                        continue;
                    }
                    if (!string.Equals(
                        modulePath,
                        fullExecutablePath,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Waits in one-second steps with no upper limit and moves on only once the
                    // matched process has exited.
                    while (!process.WaitForExit(1000))
                    {
                    }
                }
            }
        }
    }
}
