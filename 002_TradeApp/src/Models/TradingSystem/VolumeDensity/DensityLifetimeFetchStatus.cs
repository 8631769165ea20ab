namespace TradeApp.Models.TradingSystem.VolumeDensity;

/// <summary>
/// Success is the zero value; NotConfigured and NotReady mean no HTTP request was sent, and
/// Canceled is not an exchange failure.
/// </summary>
internal enum DensityLifetimeFetchStatus
{
    /// <summary>
    /// Lifetime батч загружен успешно — данные доступны.
    /// </summary>
    Success,

    /// <summary>
    /// Символ не настроен — у DataExchange.Type нет VolumeDensityConfig.
    /// HTTP не отправлялся.
    /// </summary>
    NotConfigured,

    /// <summary>
    /// Exchange не поддерживает batch-запрос по переданному символу.
    /// </summary>
    UnsupportedSymbol,

    /// <summary>
    /// Symbol storage ещё не готов — подписка на DOM не установлена или
    /// BestBid/BestAsk ещё не инициализированы. HTTP не отправлялся.
    /// </summary>
    NotReady,

    /// <summary>
    /// Провайдер отклонил авторизацию.
    /// </summary>
    AuthError,

    /// <summary>
    /// HTTP-запрос exceeded HttpClient.Timeout.
    /// </summary>
    Timeout,

    /// <summary>
    /// HTTP-запрос был отменён вызывающей стороной.
    /// Результат не нужно трактовать как отказ биржи.
    /// </summary>
    Canceled,

    /// <summary>
    /// Сервер вернул ошибку или произошёл транспортный сбой.
    /// </summary>
    ServerError,

    /// <summary>
    /// HTTP-запрос прошёл успешно, но ответ нельзя применить как Lifetime.
    /// </summary>
    InvalidResponse
}
