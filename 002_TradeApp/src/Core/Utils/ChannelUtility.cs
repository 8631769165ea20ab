using System.Threading;
using System.Threading.Channels;

namespace TradeApp.Core.Utils
{
    internal static class ChannelUtility
    {
        /// <summary>Записывает в канал значение по умолчанию, когда <paramref name="token"/> сработает, — чтобы цикл чтения проснулся и увидел отмену.</summary>
        internal static CancellationTokenRegistration WakeReaderOnCancel<T>(this ChannelWriter<T> writer, CancellationToken token)
            => token.UnsafeRegister(static state => ((ChannelWriter<T>)state).TryWrite(default), writer);
    }
}
