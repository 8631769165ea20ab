/*
 * One language-tagged knowledge-base link, read from the JSON keys "lang" and "url", both
 * defaulting to empty.
 */
using System.Text.Json.Serialization;

namespace TradeApp.Models.Authorization;

public class KnowledgebaseLinkEntry
{
    [JsonPropertyName("lang")] public string Lang { get; set; } = string.Empty;

    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
}
