namespace TradeApp.Core.Configuration
{
    /// <summary>
    /// Kinds of operation performed on a crypto profile.
    /// </summary>
    internal enum CryptoProfileOperationKind
    {
        Import,
        Reset,
        TradingView,
        Recovery,
        // Outcomes that BraroroAuthorizer reads to choose its message.
        InitializationFailed,
        RootMigrationFailed
    }
}
