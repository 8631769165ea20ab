/*
 * Immutable bundle for a socket subscription: an optional async factory for a login message, the
 * request list and optional periodic subscriptions.
 */
namespace TradeApp.Models.TradingSystem;

internal readonly struct SocketSubscriptionArgs
{
   public Func<Task<string?>>? GetLoginRequest { get; init; }

   public List<ISocketRequest> Requests { get; init; }

   public PeriodicSocketSubscriptionArgs? PeriodicSubscriptions { get; init; }


   public SocketSubscriptionArgs(Func<Task<string?>>? getLoginRequest, List<ISocketRequest> requests, PeriodicSocketSubscriptionArgs? periodicSubscriptions)
   {
      GetLoginRequest = getLoginRequest;
      Requests = requests;
      PeriodicSubscriptions = periodicSubscriptions;
   }
}
