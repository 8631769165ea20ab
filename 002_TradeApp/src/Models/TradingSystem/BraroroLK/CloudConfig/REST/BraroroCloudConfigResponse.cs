/*
 * Generic paged response envelope holding the page position, page size, total pages, the section
 * version and an array of T items.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

public sealed class BraroroCloudConfigResponse<T>
{
    [DataMember(Name = "page")]
    public int Page { get; set; }

    [DataMember(Name = "page_size")]
    public int PageSize { get; set; }

    [DataMember(Name = "pages_total")]
    public int PagesTotal { get; set; }

    [DataMember(Name = "section_version")]
    public long SectionVersion { get; set; }

    /// <summary>
    /// Nullable, so callers must handle a missing or null array before iterating.
    /// </summary>
    [DataMember(Name = "data")]
    public T[]? Data { get; set; }
}
