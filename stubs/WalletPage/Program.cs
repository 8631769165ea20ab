// Stand-in for the product's wallet connect page (connect_wallet.html, opened in the user's browser
// by the terminal's wallet connection) together with the user's browser wallet: given the page's
// address, it does what the page does with the wallet's consent. It asks the terminal's local API
// (http://localhost:<port>) for the approval payload of its wallet (/api/wallet/obtain?addr=&state=),
// signs the payload's EIP-712 typed data with the wallet's key (eth_signTypedData_v4), and hands the
// signature back (/api/wallet/approve?sig=&state=). Run as the browser the terminal opens:
//   WALLET_PAGE_KEY=<wallet private key hex> dotnet stubs/WalletPage/bin/Debug/net10.0/WalletPage.dll <page address>
// (the README's start commands put it on the PATH as xdg-open); prints the wallet's address when
// started with no address.
using System.Text.Json.Nodes;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;

var wallet = new EthECKey(Environment.GetEnvironmentVariable("WALLET_PAGE_KEY") ?? throw new InvalidOperationException("WALLET_PAGE_KEY is not set."));
if (args.Length == 0)
{
    Console.WriteLine(wallet.GetPublicAddress());
    return;
}

var page = args[0];
var query = (page.Contains('?') ? page[(page.IndexOf('?') + 1)..] : string.Empty).Split('&').Select(p => p.Split('=', 2))
    .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty);
var terminal = $"http://localhost:{query["port"]}/api/wallet/";
var state = Uri.EscapeDataString(query["state"]);
using var http = new HttpClient();
var payload = JsonNode.Parse(await http.GetStringAsync($"{terminal}obtain?addr={wallet.GetPublicAddress()}&state={state}"))!;
var signature = new Eip712TypedDataSigner().SignTypedDataV4(payload[0]!.ToJsonString(), wallet);
Console.WriteLine(await http.GetStringAsync($"{terminal}approve?sig={signature}&state={state}"));
