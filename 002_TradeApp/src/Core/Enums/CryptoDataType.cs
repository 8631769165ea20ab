namespace TradeApp.Core.Enums
{
    /// <summary>
    /// Whether crypto data comes from a password, a file or a legacy text file.
    /// </summary>
    internal enum CryptoDataType
    {
        Pass,
        File,
        Text
    }
}
