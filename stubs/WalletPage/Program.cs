// Stand-in for the product's wallet connect page (connect_wallet.html, opened in the user's browser
// by the terminal's wallet connection) together with the user's browser wallet: given the page's
// address, it does what the page does with the wallet's consent. It asks the terminal's local API
// (http://localhost:<port>) for the approval payload of its wallet (/api/wallet/obtain?addr=&state=):
// a list of EIP-712 typed data documents, each as an object (Aster's one) or as its JSON text
// (Hyperliquid's agent and builder-fee approvals). It signs each with the wallet's key
// (eth_signTypedData_v4) and hands their signatures back joined by "." (/api/wallet/approve?sig=&state=).
// A document the wallet cannot sign (a field that its type cannot hold, such as an address field that
// holds no address) is refused, as a wallet refuses it: the page says why and tells the terminal that
// the approval is off (/api/wallet/cancel?state=). Run as the browser the terminal opens:
//   WALLET_PAGE_KEY=<wallet private key hex> dotnet stubs/WalletPage/bin/Debug/net10.0/WalletPage.dll <page address>
// (the README's start commands put it on the PATH as xdg-open); prints the wallet's address when
// started with no address.
using System.Text.Json.Nodes;
using Nethereum.ABI.FunctionEncoding;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;

var wallet = new EthECKey(Environment.GetEnvironmentVariable("WALLET_PAGE_KEY") ?? throw new InvalidOperationException("WALLET_PAGE_KEY is not set."));
if (args.Length == 0)
{
    Console.WriteLine(wallet.GetPublicAddress());
    return 0;
}

var page = args[0];
var query = (page.Contains('?') ? page[(page.IndexOf('?') + 1)..] : string.Empty).Split('&').Select(p => p.Split('=', 2))
    .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty);
var terminal = $"http://localhost:{query["port"]}/api/wallet/";
var state = Uri.EscapeDataString(query["state"]);
using var http = new HttpClient();
var payload = JsonNode.Parse(await http.GetStringAsync($"{terminal}obtain?addr={wallet.GetPublicAddress()}&state={state}"))!.AsArray();
var signatures = new List<string>();
foreach (var document in payload)
{
    var typedData = document is JsonValue text ? text.GetValue<string>() : document!.ToJsonString();
    try
    {
        signatures.Add(new Eip712TypedDataSigner().SignTypedDataV4(typedData, wallet));
    }
    catch (AbiEncodingException e)
    {
        Console.Error.WriteLine($"The wallet refuses to sign {JsonNode.Parse(typedData)?["primaryType"]}: {e.Message}");
        await http.GetStringAsync($"{terminal}cancel?state={state}");
        return 1;
    }
}

Console.WriteLine(await http.GetStringAsync($"{terminal}approve?sig={string.Join('.', signatures)}&state={state}"));
return 0;
