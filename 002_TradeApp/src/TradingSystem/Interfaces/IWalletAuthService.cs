using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Interfaces
{
    /// <summary>
    /// Two-step wallet authorisation: first get a payload, sign it with the wallet, then pass that
    /// signature to approve the agent.
    /// </summary>
    internal interface IWalletAuthService
    {
        // Step 1: Fetch payload from exchange (e.g. Hyperliquid)
        Task<string> GetApprovePayloadAsync(string walletAddress);

        // Step 2: Approve agent on exchange with wallet signature
        // Returns true if approval succeeded
        Task<bool> ApproveAgentOnExchangeAsync(
            IExchange exchange,
            IUserConnectionSettings settings,
            string walletSignature);
    }
}
