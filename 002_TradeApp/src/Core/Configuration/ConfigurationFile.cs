/*
 * Exports and imports the user's configuration and chooses the path by product. Crypto builds that
 * have not yet loaded user data queue exports and defer imports; CompleteCryptoStartupExports
 * replays the queued exports later. Other builds flush the layout, config and hotkeys managers to
 * their databases, then zip the three database files into one archive. A static lock serializes
 * exports with one another and with the replay of the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Configuration
{
    internal static class ConfigurationFile
    {
        /// <summary>
        /// Shared by SaveConfiguration and CompleteCryptoStartupExports, and also guards
        /// pendingExports.
        /// </summary>
        internal static readonly Lock SaveLocker = new Lock();
        private static readonly List<(string Path, bool Autosave)> pendingExports = [];

        internal static string Extension => ProductContext.Current.IsProp ? ".tap" : ".tac";

        internal static void SaveConfiguration(string path, bool autosave = false)
        {
            using (SaveLocker.EnterScope())
            {
                // Before user data is loaded there is no profile to export, so the request is
                // queued together with its autosave flag.
                if (ProductContext.Current.IsCrypto && !ProgramCore.IsUserDataLoaded)
                {
                    pendingExports.Add((path, autosave));
                    return;
                }

                ProgramCore.DockingManager.SaveToDB(true);
                ProgramCore.ConfigManager.SaveToDB(true);
                ProgramCore.HotKeysManager.SaveToDB(true);

                if (ProductContext.Current.IsCrypto)
                {
                    ProgramCore.SavingManager.ProfileFiles.ExportConfiguration(path);
                    return;
                }

                // FileMode.Create truncates any existing file at the path, so a previous archive
                // is replaced.
                using (FileStream fileStream = new FileStream(path, FileMode.Create))
                {
                    using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Update))
                    {
                        FilesUtility.AddToArchive(archive, LayoutDBContext.DefaultFilePath, "layout.db", autosave);
                        FilesUtility.AddToArchive(archive, AppConfigDBContext.DefaultFilePath, "general_config.db", autosave);
                        FilesUtility.AddToArchive(archive, HotkeysDBContext.DefaultFilePath, "hotkeys.db", autosave);
                    }
                }

                // An autosave must contain exactly the three entries, each of them non-empty; "is
                // not > 0" also catches an entry that is missing. Any other archive throws, so the
                // caller sees the failure.
                if (autosave)
                {
                    using ZipArchive archive = ZipFile.OpenRead(path);
                    if (archive.Entries.Count != 3
                        || archive.GetEntry("layout.db")?.Length is not > 0
                        || archive.GetEntry("general_config.db")?.Length is not > 0
                        || archive.GetEntry("hotkeys.db")?.Length is not > 0)
                        throw new InvalidDataException("Incomplete configuration autosave archive.");
                }
            }
        }

        internal static void LoadConfiguration(string path)
        {
            if (ProductContext.Current.IsCrypto && !ProgramCore.IsUserDataLoaded)
            {
                Program.DeferCryptoStartupOperation(new CryptoProfileOperation(CryptoProfileOperationKind.Import, path));
                return;
            }

            // Import on other builds works by restarting the application with the archive path as
            // a launch argument.
            ProgramCore.RestartApplication(["/layout_path:::" + path]);
        }

        internal static void CompleteCryptoStartupExports()
        {
            using (SaveLocker.EnterScope())
            {
                // Checking this first ensures SaveConfiguration inside the loop exports directly
                // and never adds to pendingExports while it is being enumerated.
                if (!ProgramCore.IsUserDataLoaded)
                    throw new InvalidOperationException("Crypto configuration export requires a loaded profile.");
                foreach ((string path, bool autosave) in pendingExports)
                {
                    // A failing export is logged and does not stop the remaining ones; the queue
                    // is cleared afterwards whatever the outcome.
                    try { SaveConfiguration(path, autosave); }
                    catch (Exception exception) { ProgramCore.LogManager.Logging(AppNotification.SaveLoadDialogException, exception); }
                }
                pendingExports.Clear();
            }
        }
    }
}
