/*
 * Supplies an about window with a version string made from the application name and the core
 * version, four flags that say which of four interface languages the localizer is using, a header
 * panel model, and a command that opens a fixed web address through HttpUtility.OpenUrl.
 */
using System;
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Controls;
using Braroro.Utils;

namespace TradeApp.ViewModels;

/// <summary>
/// The attribute tells JetBrains code analysis that the class is used without explicit references,
/// so it is not reported as unused.
/// </summary>
[UsedImplicitly]
internal sealed class AboutWindowViewModel
{
	#region Fields and constants

	private HeaderPanelViewModel _headerViewModel;
	private ReactiveCommand<Unit, Unit> _openTVLinkCommand;

	#endregion

	#region Properties

	internal static string VersionStr => $"{Program.DefaultAppName} {ProgramCore.Version}";

	/// <summary>
	/// The comparison is ordinal, so only the exact culture name matches; "ru" or "ru-ru" makes all
	/// four flags false.
	/// </summary>
	internal static bool IsRussian => string.Equals(ProgramCore.Localizer.Language, "ru-RU", StringComparison.Ordinal);

	internal static bool IsEnglish => string.Equals(ProgramCore.Localizer.Language, "en-US", StringComparison.Ordinal);

	internal static bool IsUkrainian => string.Equals(ProgramCore.Localizer.Language, "uk-UA", StringComparison.Ordinal);

	internal static bool IsSpanish => string.Equals(ProgramCore.Localizer.Language, "es-LA", StringComparison.Ordinal);

	#endregion

	#region Properties    ---------------------------------------------------------------------------------------------

	#region Properties . Commands

	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	internal HeaderPanelViewModel HeaderViewModel
	{
		get => _headerViewModel;
		private set => _headerViewModel = value;
	}

	[UsedImplicitly]
	internal ReactiveCommand<Unit, Unit> OpenTVLinkCommand
	{
		get => _openTVLinkCommand;
		private set => _openTVLinkCommand = value;
	}

	#endregion

	#endregion

	#region Constructors

	#region Constructors . Public

	public AboutWindowViewModel()
	{
		HeaderViewModel = new HeaderPanelViewModel(true, false, false);

		// The command wraps the synchronous OpenTVLink method and runs it each time the command
		// executes.
		OpenTVLinkCommand = ReactiveCommand.Create(OpenTVLink);
	}

	#endregion

	#endregion

	#region Methods

	private void OpenTVLink() =>
		HttpUtility.OpenUrl("https://tradingview.com/");

	#endregion
}
