/*
 * Holds a Hyperliquid agent wallet's address, private key and name; Create makes a new agent from
 * a freshly generated Ethereum key.
 */
using System.Diagnostics.CodeAnalysis;
using Nethereum.Signer;
using Nethereum.Util;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;

internal readonly struct HyperliquidAgent
{
    [SetsRequiredMembers]
    public HyperliquidAgent(string address, string privateKey, string name)
    {
        Address    = address;
        PrivateKey = privateKey;
        Name       = name;
    }

    public string Address { get; }

    public string PrivateKey { get; }

    public string Name { get; }

    /// <summary>
    /// Each call generates a new random key, so two calls give unrelated agents; the address comes
    /// from the key and is put in mixed-case checksum form, while the name is always the same fixed
    /// string.
    /// </summary>
    public static HyperliquidAgent Create()
    {
        var key = EthECKey.GenerateKey();

        var addressUtil = AddressUtil.Current;

        return new HyperliquidAgent(
            addressUtil.ConvertToChecksumAddress(key.GetPublicAddress()),
            key.GetPrivateKey(), "BraroroAgent");
    }
}
