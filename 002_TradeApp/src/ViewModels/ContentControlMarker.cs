namespace TradeApp.ViewModels;

/// <summary>
/// The content a settings tab gets while its edition is active: any non-null content makes the
/// tab's ContentControl build its template, null leaves the tab empty.
/// </summary>
internal sealed class ContentControlMarker
{
    internal static readonly ContentControlMarker Instance = new();

    private ContentControlMarker()
    {
    }
}
