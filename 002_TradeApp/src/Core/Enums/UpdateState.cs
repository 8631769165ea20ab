namespace TradeApp.Core.Enums;

/// <summary>
/// Steps of the update window: the offer, the download, and a failed download.
/// </summary>
internal enum UpdateState
{
    Information,
    Download,
    Error
}
