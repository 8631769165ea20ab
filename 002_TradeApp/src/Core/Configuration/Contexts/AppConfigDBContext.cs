/*
 * Entity Framework Core context over one SQLite file holding general settings, table column
 * layouts, DOM themes and chart themes; the constructor resolves the file path and then calls
 * CreateOrMigrate before returning.
 */
using TradeApp.Core.Utils;
using System.IO;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.DB;
using TradeApp.Models.Configuration;

namespace TradeApp.Core.Configuration.Contexts
{
    internal sealed class AppConfigDBContext : DbContext
    {
        internal const string DBFileName = "general_config.db";

        private readonly string _filePath;

        public AppConfigDBContext(string? filePath = null)
        {
            // A null argument selects general_config.db inside the saving manager's settings
            // folder.
            _filePath = filePath ?? DefaultFilePath;

            // Runs after _filePath is assigned because OnConfiguring builds the connection string
            // from it.
            Database.CreateOrMigrate();
        }

        public static string DefaultFilePath => Path.Combine(ProgramCore.SavingManager.SettingsPath, DBFileName);

        public DbSet<DBSettingItem> GlobalConfig { get; set; }
        public DbSet<DBTableColumnInfo> TablesConfig { get; set; }

        public DbSet<DBUserDOMTheme> DOMThemes { get; set; }

        public DbSet<DBUserVChartTheme> VChartThemes { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($@"Data Source=" + _filePath);
            optionsBuilder.AddInterceptors(new WalAndSynchronousInterceptor());
        }
    }
}
