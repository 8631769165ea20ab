/*
 * A language-tagged text, bound to the JSON keys "lang" and "text", both defaulting to empty.
 */
using System.Text.Json.Serialization;

namespace TradeApp.Models.Authorization;

internal sealed class LocalizedMessage
{
    [JsonPropertyName("lang")] 
    public string Language { get; set; } = string.Empty;
    
    [JsonPropertyName("text")] 
    public string Text { get; set; } = string.Empty;
}
