/*
 * Holds an available update's version, date, links and setup file name, plus a flag marking the
 * update as required; the strings default to empty.
 */
namespace TradeApp.Models.Authorization;

internal sealed class UpdateInformation
{
    public string UpdateVersion { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string DetailsUrl { get; set; } = string.Empty;
    public string UpdateSetupFile { get; set; } = string.Empty;
    public bool IsUpdateRequired { get; set; }
}
