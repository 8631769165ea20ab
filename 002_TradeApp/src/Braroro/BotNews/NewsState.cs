namespace Braroro.BotNews{
	/// <summary>
	/// Values and OriginalName match the protobuf enum, so the numbers have to stay unchanged.
	/// </summary>
	public enum NewsState{
		/// <summary>
		/// Новость отправляется пользователям
		/// </summary>
		[Google.Protobuf.Reflection.OriginalName("NEWS_STATE_SENDING")]
		Sending = 0,

		/// <summary>
		/// Новость отправлена всем пользователям
		/// </summary>
		[Google.Protobuf.Reflection.OriginalName("NEWS_STATE_SENT")]
		Sent = 1,

		/// <summary>
		/// Отправка новости отменена
		/// </summary>
		[Google.Protobuf.Reflection.OriginalName("NEWS_STATE_CANCELED")]
		Canceled = 2,

		/// <summary>
		/// Новость удаляется у всех пользователей
		/// </summary>
		[Google.Protobuf.Reflection.OriginalName("NEWS_STATE_DELETING")]
		Deleting = 3,

		/// <summary>
		/// Новость была удалена у пользователей
		/// </summary>
		[Google.Protobuf.Reflection.OriginalName("NEWS_STATE_DELETED")]
		Deleted = 4
	}
}
