using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Text;
using MessagePack;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using Newtonsoft.Json;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

/// <summary>
/// Signs exchange actions with the agent key: the action is packed as MessagePack, followed by the
/// nonce (8 bytes, big-endian) and a vault byte (0, or 1 and the vault address); its Keccak hash is
/// the connection id of a phantom "Agent" that is signed as EIP-712 typed data (domain "Exchange",
/// chain 1337). The signature goes into the payload as r, s and v.
/// </summary>
internal sealed class HyperliquidSignatureService : ISignatureService
{
    private const string MainnetSource = "a";

    private readonly EthECKey _key;

    public HyperliquidSignatureService(string secret, string referer)
    {
        _key = new EthECKey(secret);
        Referer = referer;
    }

    /// <summary>
    /// The exchange's builder address, which placed orders name.
    /// </summary>
    public string Referer { get; }

    /// <summary>
    /// Adds "signature" to a payload that holds "action" and "nonce" (and "vaultAddress" when the
    /// order is for a vault).
    /// </summary>
    public void Sign(ref Dictionary<string, object> payload)
    {
        payload.TryGetValue("vaultAddress", out var vaultAddress);
        var hash = GetActionHash(payload["action"], Convert.ToInt64(payload["nonce"], CultureInfo.InvariantCulture), vaultAddress as string);
        payload["signature"] = CreateSignature(SignAgent(hash));
    }

    /// <summary>
    /// Signs the Keccak hash of the UTF-8 payload as the phantom agent's connection id.
    /// </summary>
    public string Sign(string payload) => SignAgent(Sha3Keccack.Current.CalculateHash(Encoding.UTF8.GetBytes(payload)));

    internal static byte[] GetActionHash(object action, long nonce, string? vaultAddress)
    {
        var buffer = new ArrayBufferWriter<byte>();
        var writer = new MessagePackWriter(buffer);
        Pack(ref writer, action);
        writer.Flush();
        var packed = buffer.WrittenSpan;
        var vault = vaultAddress is null ? [] : vaultAddress.HexToByteArray();
        var data = new byte[packed.Length + 8 + 1 + vault.Length];
        packed.CopyTo(data);
        BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(packed.Length), (ulong)nonce);
        data[packed.Length + 8] = vaultAddress is null ? (byte)0 : (byte)1;
        vault.CopyTo(data, packed.Length + 9);

        return Sha3Keccack.Current.CalculateHash(data);
    }

    /// <summary>
    /// Packs as the exchange does: maps in insertion order, integers in their shortest form,
    /// other numbers as 64-bit floats.
    /// </summary>
    private static void Pack(ref MessagePackWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNil();
                break;
            case string text:
                writer.Write(text);
                break;
            case bool flag:
                writer.Write(flag);
                break;
            case IDictionary map:
                writer.WriteMapHeader(map.Count);
                foreach (DictionaryEntry pair in map)
                {
                    writer.Write((string)pair.Key);
                    Pack(ref writer, pair.Value);
                }
                break;
            case IList list:
                writer.WriteArrayHeader(list.Count);
                foreach (var item in list)
                    Pack(ref writer, item);
                break;
            case float or double or decimal:
                writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                break;
            default:
                writer.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
        }
    }

    private string SignAgent(byte[] connectionId)
    {
        var typedData = new
        {
            types = new
            {
                EIP712Domain = new[]
                {
                    new { name = "name", type = "string" },
                    new { name = "version", type = "string" },
                    new { name = "chainId", type = "uint256" },
                    new { name = "verifyingContract", type = "address" }
                },
                Agent = new[]
                {
                    new { name = "source", type = "string" },
                    new { name = "connectionId", type = "bytes32" }
                }
            },
            primaryType = "Agent",
            domain = new { name = "Exchange", version = "1", chainId = 1337, verifyingContract = "0x0000000000000000000000000000000000000000" },
            message = new { source = MainnetSource, connectionId = connectionId.ToHex(true) }
        };

        return new Eip712TypedDataSigner().SignTypedDataV4(JsonConvert.SerializeObject(typedData), _key);
    }

    /// <summary>
    /// 0x and 65 hex bytes: r, s, then v.
    /// </summary>
    private static Dictionary<string, object> CreateSignature(string signature)
    {
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "r", string.Concat("0x".AsSpan(), signature.AsSpan(2, 64)) },
            { "s", string.Concat("0x".AsSpan(), signature.AsSpan(66, 64)) },
            { "v", int.Parse(signature.AsSpan(130, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) }
        };
    }
}
