/*
 * Holds the details of an exchange error notice: a sender ID, message text, an untyped exchange
 * code, a help link and an optional exchange type. The constructor copies each argument into its
 * init property.
 */
using Braroro.Enums;


namespace TradeApp.Models.TradingSystem.Exchanges;

internal sealed class ExchangeErrorNotificationMessage
{
	public string SenderID { get; init; }
	public string NotificationMessage { get; init; }
	public object ExchangeCode { get; init; }
	public string KnowledgeBaseURL { get; init; }
    public ExchangeType? ExchangeType { get; init; }

    public ExchangeErrorNotificationMessage(string senderID, string notificationMessage, object exchangeCode, string knowledgeBaseURL, ExchangeType? exchangeType)
	{
		SenderID = senderID;
		NotificationMessage = notificationMessage;
		ExchangeCode = exchangeCode;
        KnowledgeBaseURL = knowledgeBaseURL;
        ExchangeType = exchangeType;
    }
}
