namespace TradeApp.Core.Enums
{
    /// <summary>
    /// Whether crypto data comes from a password or a file.
    /// </summary>
    internal enum CryptoDataType
    {
        Pass,
        File
    }
}
