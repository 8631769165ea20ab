using TradeApp.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using TradeApp.Core.DB;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.Layout;

namespace TradeApp.Core.Configuration.Contexts;

/// <summary>
/// Context over the layout database: window layouts, per-window settings and DOM settings.
/// </summary>
internal sealed class LayoutDBContext : DbContext
{
    internal const string DBFileName = "layout.db";
    internal const string TradingViewDBFileName = "layoutTV.db";

    private readonly string _filePath;

    // In-memory copy of the WindowConfig rows keyed by ID.
    // Stays null until LoadWindowConfig is called.
    private Dictionary<string, DBSettingItem>? _windowConfig;

    public LayoutDBContext(string? filePath = null)
    {
        // A null path selects the default file under the settings folder; the design-time
        // factories pass their own path.
        _filePath = filePath ?? DefaultFilePath;
        // Migrating here means every new context creates or upgrades the schema before first use.
        Database.CreateOrMigrate();
    }

    public static string DefaultFilePath => Path.Combine(ProgramCore.SavingManager.SettingsPath, DBFileName);

    public DbSet<DBWindow> Windows { get; set; }
    public DbSet<DBWorkspace> Workspaces { get; set; }
    public DbSet<DBTabDocument> Tabs { get; set; }
    public DbSet<DBDocking> Dockings { get; set; }

    public DbSet<DBSettingItem> WindowConfig { get; set; }
    public DbSet<DBDomSettingItem> DomConfig { get; set; }
    public DbSet<DBVolume> DOMVolumes { get; set; }
    public DbSet<DBSymbolHash> DOMSymbolsSettings { get; set; }

    /// <summary>
    /// Pulls the whole <see cref="WindowConfig"/> table into an in-memory map and
    /// keeps it in sync with <see cref="ChangeTracker"/> writes for the
    /// context's lifetime. After this call, <see cref="Find"/> on
    /// <see cref="DBSettingItem"/> is a dictionary lookup instead of an
    /// EF query. Idempotent: subsequent calls are no-ops.
    /// </summary>
    public void LoadWindowConfig()
    {
        if (_windowConfig is not null)
        {
            return;
        }

        _windowConfig = new Dictionary<string, DBSettingItem>(StringComparer.Ordinal);
        // Handlers are attached before the Load below, so each row it materialises raises Tracked
        // and lands in the map.
        ChangeTracker.Tracked += (_, e) =>
        {
            if (e.Entry.Entity is DBSettingItem s)
            {
                _windowConfig[s.ID] = s;
            }
        };
        // Detaching a setting drops it from the map, so a Find after detach queries the database
        // instead of returning the detached object.
        ChangeTracker.StateChanged += (_, e) =>
        {
            if (e.NewState == EntityState.Detached && e.Entry.Entity is DBSettingItem s)
            {
                _windowConfig.Remove(s.ID);
            }
        };
        // Fills the map: loads every WindowConfig row at once.
        WindowConfig.Load();
    }

    public override TEntity? Find<TEntity>(params object?[]? keyValues) where TEntity : class
    {
        // Fast path: once the cache is loaded, a single-string lookup of a
        // DBSettingItem is answered from the map. The change tracker keeps the
        // map current for writes through this context; writes through another
        // context instance are not seen here.
        // Without a loaded cache the call falls through to a regular query.
        if (_windowConfig is not null
            && typeof(TEntity) == typeof(DBSettingItem)
            && keyValues is { Length: 1 }
            && keyValues[0] is string key)
        {
            return _windowConfig.TryGetValue(key, out var cached)
                ? (TEntity)(object)cached
                : base.Find<TEntity>(keyValues);
        }
        return base.Find<TEntity>(keyValues);
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite($"Data Source={_filePath}");
        // Every connection from this context goes through the WAL and synchronous interceptor.
        optionsBuilder.AddInterceptors(new WalAndSynchronousInterceptor());
    }
}

/// <summary>
/// Context over the trading database of orders and auto-order parameters; opening it applies
/// pending migrations.
/// </summary>
public sealed class TradingSystemDBContext : DbContext
{
    private readonly string _filePath;

    public TradingSystemDBContext(string? filePath = null)
    {
        // Default file is trading.db in the settings folder.
        _filePath = filePath ?? Path.Combine(ProgramCore.SavingManager.SettingsPath, "trading.db");
        Database.CreateOrMigrate();
    }

    public DbSet<DBOrder> Orders { get; set; }

    public DbSet<DBAutoOrderParams> AutoOrderParams { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite($"Data Source={_filePath}");
        optionsBuilder.AddInterceptors(new WalAndSynchronousInterceptor());
    }
}
