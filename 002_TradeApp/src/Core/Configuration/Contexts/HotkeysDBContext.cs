/*
 * Opens the hotkeys SQLite file, hotkeys.db in the settings folder unless another path is given,
 * and exposes its setting items through a single Hotkeys set.
 */
using TradeApp.Core.Utils;
using TradeApp.Core.Configuration;
using TradeApp.Core.DB;
using TradeApp.Models.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using static TradeApp.Core.ProgramCore;
using System.IO;

namespace TradeApp.Core.Configuration.Contexts
{
    internal sealed class HotkeysDBContext : DbContext
    {
        internal const string DBFileName = "hotkeys.db";

        /// <summary>
        /// This is recomputed on each read, so it follows the current SettingsPath.
        /// </summary>
        public static string DefaultFilePath => Path.Combine(ProgramCore.SavingManager.SettingsPath, DBFileName);

        private readonly string filePath;

        public HotkeysDBContext(string filePath = null)
        {
            // Assigned before CreateOrMigrate because OnConfiguring builds the Data Source from
            // this field.
            this.filePath = filePath ?? DefaultFilePath;
            Database.CreateOrMigrate();
        }

        #region DB SETS
        public DbSet<DBSettingItem> Hotkeys { get; set; }
        #endregion

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={filePath}");

            optionsBuilder.AddInterceptors(
               new WalAndSynchronousInterceptor()
           );
        }
    }
}
