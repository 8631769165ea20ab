/*
 * Return code and message exposed by every implementing Bybit REST response.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Interfaces;

interface IBybitBaseRestResponse
{
    public int ReturnCode { get; set; }
    public string ReturnMessage { get; set; }
}
