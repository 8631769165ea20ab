using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

namespace TradeApp.Models.TradingSystem.PriceLevels;

/// <summary>
/// A new entry starts offline with an empty level, so it counts as not yet synced until a caller
/// clears IsOffline.
/// </summary>
internal sealed record PriceLevelSyncJournalEntry
{
    public PriceLevelSyncJournalEntry()
    {
        Level = new BraroroPriceLevelConfig();
        IsOffline = true;
    }

    public Guid Revision { get; set; }

    public BraroroPriceLevelConfig Level { get; set; }

    public bool Deleted { get; set; }

    public bool IsOffline { get; set; }

    public bool IsLocalOnly { get; set; }

    public bool IsSynchronizationDisabled { get; set; }

    /// <summary>
    /// How many times the entry was claimed for upload; a new operation on the level starts at 0.
    /// </summary>
    public int AttemptCount { get; set; }

    /// <summary>
    /// The Previous* values are left unset by this type and stay null or false unless a caller
    /// fills them.
    /// </summary>
    public BraroroPriceLevelConfig PreviousLevel { get; set; }

    public bool PreviousDeleted { get; set; }

    public bool PreviousSynchronizationDisabled { get; set; }
}
