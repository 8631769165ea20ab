/*
 * Produces lowercase hex digests for Braroro request signing: Sign hashes the UTF-8 payload with
 * plain SHA-256 and no key, while SignV2 joins method, path, query, body and timestamp with
 * newline bytes and computes an HMAC-SHA256 keyed by the UTF-8 secret.
 */
using System.Text;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroSignatureService
{
    private static readonly byte[] Separator = [(byte)'\n'];

    public string Sign(string payload)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(payload));

        return ToHex(hash);
    }

    public string SignV2(string method, string path,
        string query, byte[] bodyBytes,
        string timestamp, string secretKey)
    {
        ReadOnlySpan<byte[]> 
            components = [Encoding.UTF8.GetBytes(method),
            Encoding.UTF8.GetBytes(path), Encoding.UTF8.GetBytes(query),
            bodyBytes, Encoding.UTF8.GetBytes(timestamp)];
        
        using var payload = new MemoryStream();
        for (var i = 0; i < components.Length; i++)
        {
            // The separator goes only between components, so five parts get four newlines; GET,
            // /v1/x, an empty query, an empty body and timestamp 1 give "GET\n/v1/x\n\n\n1".
            if (i > 0) payload.Write(Separator, 0, Separator.Length);
            payload.Write(components[i], 0, components[i].Length);
        }

        var data = payload.ToArray();
        using var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(secretKey));
        var signatureBytes = hmac.ComputeHash(data);

        return ToHex(signatureBytes);
    }

    private static string ToHex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
