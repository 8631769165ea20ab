using System.Buffers.Binary;
using System.Text;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Signer;
using Nethereum.Util;
using TradeApp.TradingSystem.Exchanges.Hyperliquid;

namespace TradeApp.Tests.Exchanges;

public sealed class HyperliquidSigningTests
{
    /// <summary>
    /// A fixed nonce keeps the hashes the same on every run.
    /// </summary>
    private const long Nonce = 1700000000000;

    /// <summary>
    /// The packed bytes below follow the entries in this order, so reordering them changes the
    /// hash.
    /// </summary>
    private static Dictionary<string, object> CancelAction() => new(StringComparer.Ordinal)
    {
        { "type", "cancel" },
        { "cancels", new List<object> { new Dictionary<string, object?>(StringComparer.Ordinal) { { "a", 0 }, { "o", 123L } } } }
    };

    private static byte[] Keccak(byte[] data) => Sha3Keccack.Current.CalculateHash(data);

    /// <summary>
    /// The connection id is Keccak of the packed action, then the nonce as 8 big-endian bytes, then
    /// the vault tail.
    /// </summary>
    private static byte[] ConnectionId(string packedHex, byte[] tail)
    {
        var nonce = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(nonce, Nonce);
        return Keccak([.. packedHex.HexToByteArray(), .. nonce, .. tail]);
    }

    [Fact]
    public void ActionHash_IsKeccakOfCompactMessagePackNonceAndVaultFlag()
    {
        // {"type":"cancel","cancels":[{"a":0,"o":123}]}: maps in insertion order, 0 and 123 as positive fixints.
        const string packed = "82a474797065a663616e63656ca763616e63656c739182a16100a16f7b";
        const string vault = "0x1111111111111111111111111111111111111111";

        // Without a vault the tail is the single byte 0; with one it is 1 followed by the 20 bytes
        // of the address.
        Assert.Equal(ConnectionId(packed, [0]), HyperliquidSignatureService.GetActionHash(CancelAction(), Nonce, null));
        Assert.Equal(ConnectionId(packed, [1, .. vault.HexToByteArray()]), HyperliquidSignatureService.GetActionHash(CancelAction(), Nonce, vault));
    }

    [Fact]
    public void SignedPayload_RecoversToTheAgentOverThePhantomAgentTypedData()
    {
        // A fresh key on each run means only recovery of the address can confirm the signature.
        var agent = EthECKey.GenerateKey();
        var payload = new Dictionary<string, object>(StringComparer.Ordinal) { { "action", CancelAction() }, { "nonce", Nonce } };

        new HyperliquidSignatureService(agent.GetPrivateKey(), "0x0").Sign(ref payload);

        // EIP-712: domain Exchange / 1 / chain 1337 / zero contract; Agent(source "a", connectionId).
        byte[] Text(string s) => Keccak(Encoding.UTF8.GetBytes(s));
        var chainId = new byte[32];
        // chainId is a uint256: 32 bytes, with the 64-bit value in the last 8 (offset 24).
        BinaryPrimitives.WriteInt64BigEndian(chainId.AsSpan(24), 1337);
        // The zero verifyingContract is encoded as 32 zero bytes.
        var domain = Keccak([.. Text("EIP712Domain(string name,string version,uint256 chainId,address verifyingContract)"), .. Text("Exchange"), .. Text("1"), .. chainId, .. new byte[32]]);
        var agentHash = Keccak([.. Text("Agent(string source,bytes32 connectionId)"), .. Text("a"), .. HyperliquidSignatureService.GetActionHash(CancelAction(), Nonce, null)]);
        // The EIP-712 digest is Keccak of 0x19 0x01, the domain hash and the struct hash.
        var digest = Keccak([0x19, 0x01, .. domain, .. agentHash]);

        var signature = (Dictionary<string, object>)payload["signature"];
        var v = (int)signature["v"];
        // v is the recovery id plus 27, so it can only be 27 or 28.
        Assert.InRange(v, 27, 28);
        var ecdsa = EthECDSASignatureFactory.FromComponents(((string)signature["r"]).HexToByteArray(), ((string)signature["s"]).HexToByteArray(), (byte)v);
        Assert.Equal(agent.GetPublicAddress(), EthECKey.RecoverFromSignature(ecdsa, digest).GetPublicAddress());
    }
}
