using System.ComponentModel.DataAnnotations;

using TradeApp.ViewModels;

namespace TradeApp.Models.Tables.Notifications;

/// <summary> A message record about third-party updates. </summary>
/// <param name="id"> Identifier. </param>
/// <param name="createDate"> Creation date. </param>
/// <param name="message"> Message. </param>
/// <param name="link"> An optional link to the page where the client can solve the issue. </param>
/// <param name="linkButtonCaption"> Link button caption. </param>
/// <param name="isSeen"> Is alert seen or not. </param>
internal class MessageRecord(
	Guid id,
	DateTime createDate,
	string message,
	string link,
	string linkButtonCaption,
	bool isSeen) : ViewModelBase
{
	/// <summary> Identifier. </summary>
	[Key]
	public Guid ID { get; init; } = id;

	/// <summary> Shows message as seen or not. </summary>
	public bool IsSeen
	{
		// Only IsSeen raises change notifications, so the seen state is the one field the view
		// follows live; the other properties are fixed at construction.
		get;
		// RaiseAndSetIfChanged notifies only when the value actually differs, so setting the same
		// seen state twice raises nothing.
		set => RaiseAndSetIfChanged(ref field, value);
	} = isSeen;

	/// <summary> Message from third-party. </summary>
	public string Message { get; init; } = message;

	/// <summary> Message date. </summary>
	public DateTime CreateDate { get; init; } = createDate;

	/// <summary> Link in third-party. </summary>
	public string Link { get; init; } = link;

	/// <summary> Caption of button with link to third-party site. </summary>
	public string LinkButtonCaption { get; init; } = linkButtonCaption;
}
