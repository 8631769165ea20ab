/*
 * Builds short, redacted diagnostic strings for logging cloud-config failures: exception chains,
 * price-level payloads and JSON response bodies. DescribeResponse parses a body and hands the root
 * to Collect, which descends only into allow-listed property names and appends "path=value"
 * entries to one shared list, stopping at 20 entries or below depth 6. Each string or number value
 * has both keys stripped. It is then either reduced by FixedSafeValue when includeErrorText is
 * false, or scrubbed by the two source-generated regexes, flattened to one line and truncated. The
 * class keeps no state between calls.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

namespace TradeApp.TradingSystem.Braroro;

internal static partial class BraroroCloudDiagnostics
{
    /// <summary>
    /// Walks the InnerException chain outermost first, keeping at most 6 entries joined by " -&gt;
    /// ", and records only type names and error codes, never messages. For example, an exception
    /// wrapping a SocketException gives "X(hresult=…) -&gt; SocketException(socketError=…,
    /// nativeError=…)".
    /// </summary>
    internal static string DescribeException(Exception exception)
    {
        var parts = new List<string>();
        for (var current = exception; current is not null && parts.Count < 6; current = current.InnerException)
        {
            parts.Add(current is SocketException socketException
                ? $"{current.GetType().Name}(socketError={socketException.SocketErrorCode}, nativeError={socketException.NativeErrorCode})"
                : $"{current.GetType().Name}(hresult={current.HResult})");
        }
        return string.Join(" -> ", parts);
    }

    /// <summary>
    /// Matches "Bearer" in any case, then whitespace, then a run of characters that are not
    /// whitespace or quotes. The replacement keeps the word "Bearer" visible.
    /// </summary>
    [GeneratedRegex("(?i)Bearer\\s+[^\\s\"']+", RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();

    /// <summary>
    /// Matches runs of 32 or more letters, digits or _+/=- characters, so long opaque tokens are
    /// masked even when they match neither key.
    /// </summary>
    [GeneratedRegex("\\b[A-Za-z0-9_+/=-]{32,}\\b", RegexOptions.CultureInvariant)]
    private static partial Regex LongTokenPattern();

    /// <summary>
    /// A typed config is serialized in full. A raw dictionary is cut down to four keys. Anything
    /// else yields a fixed label.
    /// </summary>
    internal static string DescribeLevel(object? value)
    {
        if (value is BraroroPriceLevelConfig typed)
        {
            return SpanJson.JsonSerializer.Generic.Utf16.Serialize(typed);
        }
        if (value is Dictionary<string, object> raw)
        {
            var safe = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var key in new[] { "id", "timestamp", "exchange", "symbol" })
            {
                // Only values boxed as string, Guid or long survive, so a timestamp stored as a
                // boxed int or double is dropped.
                if (raw.TryGetValue(key, out var item) && item is string or Guid or long)
                {
                    safe[key] = item;
                }
            }
            return SpanJson.JsonSerializer.Generic.Utf16.Serialize(safe);
        }
        return value is null ? "absent" : "unsupported level body";
    }

    internal static string DescribeResponse(ReadOnlySpan<byte> response, string? apiKey, string? secretKey, bool includeErrorText = true)
    {
        if (response.IsEmpty)
        {
            return "empty response";
        }
        // Bodies over 65,536 bytes are never parsed.
        if (response.Length > 64 * 1024)
        {
            return "response exceeds diagnostic size limit";
        }
        // Collect replaces apiKey first, so this swap makes it the longer key. If the shorter key
        // occurs inside the longer one, replacing the shorter first would leave part of the longer
        // key exposed. On equal lengths nothing is swapped.
        if ((secretKey?.Length ?? 0) > (apiKey?.Length ?? 0))
        {
            (apiKey, secretKey) = (secretKey, apiKey);
        }

        try
        {
            using var document = JsonDocument.Parse(response.ToArray());
            var fields = new List<string>();
            Collect(document.RootElement, string.Empty, fields, apiKey, secretKey, includeErrorText, depth: 0);
            return fields.Count == 0 ? "JSON response without diagnostic fields" : string.Join("; ", fields);
        }
        catch (JsonException)
        {
            // Only parse failures are caught, and only the byte count is reported, never the body.
            return $"non-JSON response ({response.Length} bytes)";
        }
    }

    /// <summary>
    /// The root is at depth 0, so elements nested deeper than 6 levels are skipped. Every call
    /// shares the same fields list, which acts as a cap of 20 across the whole tree.
    /// </summary>
    private static void Collect(in JsonElement element, string path, List<string> fields, string? apiKey, string? secretKey, bool includeErrorText, int depth)
    {
        if (depth > 6 || fields.Count >= 20)
        {
            return;
        }
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // Properties with any other name are ignored, even at the root. Array items
                    // reuse the parent path, so {"errors":[{"msg":"x"}]} yields "errors.msg=x".
                    if (property.Name is "data" or "type" or "code" or "path" or "error" or "field" or "errors" or "detail" or "reason" or "details" or "message" or "msg" or "loc" or "description" or "error_code" or "error_message" or "parameter")
                    {
                        var nextPath = string.IsNullOrEmpty(path) ? property.Name : $"{path}.{property.Name}";
                        Collect(property.Value, nextPath, fields, apiKey, secretKey, includeErrorText, depth + 1);
                    }
                    // Checked after each property so that a recursive call which filled the list
                    // also stops its siblings.
                    if (fields.Count >= 20)
                    {
                        return;
                    }
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    Collect(item, path, fields, apiKey, secretKey, includeErrorText, depth + 1);
                    if (fields.Count >= 20)
                    {
                        return;
                    }
                }
                break;
            // Booleans and nulls match no case and add nothing.
            case JsonValueKind.String:
            case JsonValueKind.Number:
                // In fixed mode a number is replaced outright, without key redaction.
                if (!includeErrorText && element.ValueKind == JsonValueKind.Number)
                {
                    fields.Add($"{path}=[number omitted]");
                    return;
                }
                var value = element.ValueKind == JsonValueKind.String
                    ? element.GetString()!
                    : element.GetRawText();
                if (!string.IsNullOrEmpty(apiKey))
                {
                    value = value.Replace(apiKey, "[redacted]", StringComparison.Ordinal);
                }
                if (!string.IsNullOrEmpty(secretKey))
                {
                    value = value.Replace(secretKey, "[redacted]", StringComparison.Ordinal);
                }
                if (!includeErrorText)
                {
                    fields.Add($"{path}={FixedSafeValue(value)}");
                    return;
                }
                value = BearerPattern().Replace(value, "Bearer [redacted]");
                value = LongTokenPattern().Replace(value, "[redacted]");
                value = value.Replace('\r', ' ').Replace('\n', ' ');
                // A 450-character value keeps its first 300 characters plus "…".
                if (value.Length > 300)
                {
                    value = $"{value.AsSpan(0, 300)}…";
                }
                fields.Add($"{path}={value}");
                break;
        }
    }

    /// <summary>
    /// Exact matches from the allow-list are returned unchanged. Any other text is reduced to its
    /// length and a category.
    /// </summary>
    private static string FixedSafeValue(string value)
    {
        switch (value)
        {
            case "body" or "page" or "enum" or "query" or "price" or "configs" or "section" or "version" or "enabled" or "missing" or "settings_data" or "action" or "symbol" or "levels" or "id" or "exchange" or "symbol_type" or "value_error" or "string_type" or "int_parsing" or "timestamp" or "level_date" or "level_type" or "trigger_prices" or "json_invalid" or "extra_forbidden" or "error.invalid_query_params" or "cloud_config.error":
                return value;
        }
        // Categories are tested in order and the first hit wins. "Missing signature" becomes
        // signature because signature is tested before missing, and "invalid timestamp" becomes
        // timestamp.
        var category = "unknown";
        if (value.Contains("version", StringComparison.OrdinalIgnoreCase))
        {
            category = "version";
        }
        else if (value.Contains("signature", StringComparison.OrdinalIgnoreCase))
        {
            category = "signature";
        }
        else if (value.Contains("timestamp", StringComparison.OrdinalIgnoreCase))
        {
            category = "timestamp";
        }
        else if (value.Contains("limit", StringComparison.OrdinalIgnoreCase) || value.Contains("quota", StringComparison.OrdinalIgnoreCase))
        {
            category = "limit";
        }
        else if (value.Contains("forbidden", StringComparison.OrdinalIgnoreCase) || value.Contains("permission", StringComparison.OrdinalIgnoreCase))
        {
            category = "permission";
        }
        else if (value.Contains("required", StringComparison.OrdinalIgnoreCase) || value.Contains("missing", StringComparison.OrdinalIgnoreCase))
        {
            category = "required";
        }
        else if (value.Contains("invalid", StringComparison.OrdinalIgnoreCase))
        {
            category = "invalid";
        }
        return $"[text omitted; length={value.Length}; category={category}]";
    }
}
