/*
 * Holds one sound entry for a settings list. Its flags decide whether the delete and edit actions
 * show, and the command properties are plain slots filled from outside. Equality and hashing use
 * only InternalName with ordinal comparison, so two entries with the same internal name match in
 * lookups and hashed collections, whatever their display name or flags.
 */
#nullable enable

#region Using Directives

using System.Windows.Input;

using ReactiveUI;

#endregion

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class SoundInfoViewModel : ViewModelBase, IEquatable<SoundInfoViewModel>
{
	private string _internalName = string.Empty;
	private string _name = string.Empty;
	private bool _isSystem;
	private bool _isVoice;
	private bool _isUploadTrigger;

	private bool _isPlaying;
	private bool _hasVoiceText;

	private ICommand? _playCommand;
	private ICommand? _deleteCommand;
	private ICommand? _editCommand;
	private ICommand? _uploadSoundCommand;

	public string InternalName
	{
		get => _internalName;
		init => _internalName = value;
	}

	public string Name
	{
		get => _name;
		init => _name = value;
	}

	public bool IsSystem
	{
		get => _isSystem;
		set => _isSystem = value;
	}

	public bool IsVoice
	{
		get => _isVoice;
		set => _isVoice = value;
	}

	public bool IsUploadTrigger
	{
		get => _isUploadTrigger;
		set => _isUploadTrigger = value;
	}

	public bool HasVoiceText
	{
		get => _hasVoiceText;
		// Also raises IsDeleteVisible, which depends on this value. The IsSystem, IsVoice and
		// IsUploadTrigger setters raise nothing, so the UI does not refresh when they change.
		set
		{
			_hasVoiceText = value;
			RaisePropertyChanged(nameof(HasVoiceText));
			RaisePropertyChanged(nameof(IsDeleteVisible));
		}
	}

	/// <summary>
	/// Example: a voice entry without voice text hides delete and shows it once text exists. System
	/// and upload-trigger entries never show delete.
	/// </summary>
	public bool IsDeleteVisible => !IsSystem && !IsUploadTrigger && (!IsVoice || HasVoiceText);

	public bool IsEditVisible => IsVoice && !IsUploadTrigger;

	public bool IsPlaying
	{
		get => _isPlaying;
		set => this.RaiseAndSetIfChanged(ref _isPlaying, value);
	}

	public ICommand? PlayCommand
	{
		get => _playCommand;
		set => _playCommand = value;
	}

	public ICommand? DeleteCommand
	{
		get => _deleteCommand;
		set => _deleteCommand = value;
	}

	public ICommand? EditCommand
	{
		get => _editCommand;
		set => _editCommand = value;
	}

	public ICommand? UploadSoundCommand
	{
		get => _uploadSoundCommand;
		set => _uploadSoundCommand = value;
	}

	public bool Equals(SoundInfoViewModel? other)
	{
		if (other is null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}

		return string.Equals(InternalName, other.InternalName, StringComparison.Ordinal);
	}

	public override bool Equals(object? obj)
	{
		return Equals(obj as SoundInfoViewModel);
	}

	public override int GetHashCode()
	{
		return InternalName.GetHashCode(StringComparison.Ordinal);
	}
}
