/*
 * Holds an Ethereum-style agent identity: a checksum address, its private key and a name. Create
 * builds one from a freshly generated key.
 */
using Nethereum.Signer;
using Nethereum.Util;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster;

internal readonly struct AsterAgent
{
    private readonly string address;
    private readonly string privateKey;
    private readonly string name;

    public AsterAgent(string address, string privateKey, string name)
    {
        this.address = address;
        this.privateKey = privateKey;
        this.name = name;
    }

    public string Address => address;
    public string PrivateKey => privateKey;
    public string Name => name;

    public static AsterAgent Create()
    {
        var key = EthECKey.GenerateKey();

        // The derived address is converted to mixed-case checksum form before it is stored. The
        // name is always the same fixed string.
        return new(AddressUtil.Current.ConvertToChecksumAddress(key.GetPublicAddress()),
            key.GetPrivateKey(), "BraroroAgent");
    }
}
