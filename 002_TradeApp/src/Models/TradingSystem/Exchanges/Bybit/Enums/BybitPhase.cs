namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

internal enum BybitPhase
{
   /// <summary> Торги еще не проходили. </summary>
   NotStarted,

   /// <summary> Торги завершены. </summary>
   Finished,

   /// <summary> Аукцион. </summary>
   CallAuction,

   /// <summary> Аукцион. Во время сведения заявок нельзя отменять заявки, пока не закончится сведение. </summary>
   CallAuctionNoCancel,

   /// <summary> Сведение заявок. </summary>
   CrossMatching,

   /// <summary> Непрерывные торги. </summary>
   ContinuousTrading
}
