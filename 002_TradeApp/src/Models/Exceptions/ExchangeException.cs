namespace TradeApp.Models.Exceptions;

/// <summary> Исключения, связанные с сервисами бирж. </summary>
internal sealed class ExchangeException : Exception
{
   /// <summary> Создает экземпляр объекта. </summary>
   public ExchangeException(ExchangeExceptionEventArgs eventArgs)
   {
      Args = eventArgs;
   }


   /// <summary> Исключения, связанные с сервисами бирж. </summary>
   public ExchangeExceptionEventArgs Args { get; init; }
}
