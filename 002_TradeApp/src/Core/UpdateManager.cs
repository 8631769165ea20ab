/*
 * Holds the details of an available update and installs the downloaded package.
 * SetUpdateInformation fills the properties and chooses a temp-directory path for the package. It
 * also deletes any earlier file at that path, so a new download starts from nothing. Update then
 * runs the package from that path, using a different method for each operating system.
 */
using System;
using System.Diagnostics;
using System.IO;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Authorization;
using TradeApp.Models.Notification;

namespace TradeApp.Core;

internal sealed class UpdateManager
{
    public bool NewUpdate { get; private set; } = false;
    public string UpdateVersion { get; private set; } = string.Empty;
    public string UpdateDate { get; private set; } = string.Empty;
    public string UpdateDetailsUrl { get; private set; } = string.Empty;
    public string UpdateDownloadUrl { get; private set; } = string.Empty;
    public string UpdateSetupFile { get; private set; } = string.Empty;
    public string UpdateFile { get; private set; } = string.Empty;
    public bool UpdateRequired { get; private set; } = false;
    internal AppUpdatingState UpdatingState { get; set; } = AppUpdatingState.None;

    public void SetUpdateInformation(UpdateInformation updateInformation)
    {
        // A null argument or a null Date leaves every property unchanged, so NewUpdate stays
        // false.
        if (updateInformation?.Date == null)
        {
            return;
        }

        NewUpdate = true;
        UpdateVersion = updateInformation.UpdateVersion;
        UpdateDate = updateInformation.Date;
        UpdateDetailsUrl = updateInformation.DetailsUrl;
        UpdateDownloadUrl = updateInformation.DownloadUrl;
        UpdateSetupFile = updateInformation.UpdateSetupFile;
        UpdateRequired = updateInformation.IsUpdateRequired;

        // For example, a setup file of "files/app-setup.pkg" gives the path
        // <temp>/Braroro/<productId>/app-setup.pkg.
        string updateDir = Path.Combine(Path.GetTempPath(), "Braroro",
            ProductContext.Current.ProductId);
        Directory.CreateDirectory(updateDir);
        UpdateFile = Path.Combine(updateDir, Path.GetFileName(UpdateSetupFile));
        File.Delete(UpdateFile);
    }

    /// <summary>
    /// Returns false if the package is missing or any step throws. Otherwise it returns true. An
    /// operating system with no case below also returns true without running anything.
    /// </summary>
    public bool Update()
    {
        try
        {
            if (!File.Exists(UpdateFile))
            {
                throw new FileNotFoundException("Update file not found");
            }

            switch (ProgramCore.CurrentOS)
            {
                case Enums.OperatingSystem.Windows:
                {
                    // Starts the Windows installer with /modify and the app's base directory. It
                    // does not wait for the installer to finish.
                    _ = Process.Start(UpdateFile, ["/modify", AppContext.BaseDirectory]);
                    break;
                }
                case Enums.OperatingSystem.MacOSx64:
                case Enums.OperatingSystem.MacOSarm64:
                {
                    // The AppleScript runs installer on the package with administrator rights,
                    // showing the app name in the prompt. The package path is passed as argv item
                    // 1, and `quoted form of` escapes it for the shell.
                    using var process = new Process();
                    process.StartInfo = new ProcessStartInfo
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "osascript",
                    };
                    process.StartInfo.ArgumentList.Add("-e");
                    process.StartInfo.ArgumentList.Add("on run argv");
                    process.StartInfo.ArgumentList.Add("-e");
                    process.StartInfo.ArgumentList.Add(
                        $"do shell script \"installer -pkg \" & quoted form of (item 1 of argv) & \" -target /\" with prompt \"{Program.DefaultAppName}\" with administrator privileges");
                    process.StartInfo.ArgumentList.Add("-e");
                    process.StartInfo.ArgumentList.Add("end run");
                    process.StartInfo.ArgumentList.Add(UpdateFile);

                    _ = process.Start();
                    process.WaitForExit();
                    // A non-zero exit code from osascript is thrown as an exception, so the method
                    // logs it and returns false. The package is deleted only when the install
                    // succeeds.
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException($"Installer exited with code {process.ExitCode}");
                    }

                    File.Delete(UpdateFile);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UpdatingException, ex);
            return false;
        }

        return true;
    }
}
