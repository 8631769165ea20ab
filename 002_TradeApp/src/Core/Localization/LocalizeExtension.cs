using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace TradeApp.Core.Localization;

/// <summary>
/// This class handles the XAML interface between the application language and the markup that wants that language.
/// </summary>
internal sealed class LocalizeExtension : MarkupExtension
{
	public LocalizeExtension(string key) => Key = key;

	public string Key
	{
		get;
		set;
	}

	public string Context
	{
		get;
		set;
	}

	/// <summary>
	/// Retrieves the translation for the specified key and context from the application's localizer.
	/// </summary>
	/// <remarks>If both <see cref="Key"/> and <see cref="Context"/> are provided, the key is prefixed with
	/// the context in square brackets (e.g., <c>[Context/Key]</c>). Otherwise, the key is used as-is.</remarks>
	/// <param name="serviceProvider">The service provider that provides access to the reflection binding mechanism.</param>
	/// <returns>A bound object representing the translated value for the specified key and context.</returns>
	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		var path = Key;

		// An empty or whitespace Context is ignored and the bare key is used.
		if (!String.IsNullOrWhiteSpace(Context))
			path = Context + "/" + Key;

		// This is an indexer binding on the localizer. With Context "Orders" and Key "Buy", the
		// path is "[Orders/Buy]". OneWay lets text update when the localizer signals a language
		// change.
		var binding = new ReflectionBindingExtension("[" + path + "]")
		{
			Mode = BindingMode.OneWay,
			Source = ProgramCore.Localizer
		};

		// Windows that build their markup in code ask without a provider: the binding names its
		// source, so it needs no anchor from one.
		return serviceProvider is null ? binding : binding.ProvideValue(serviceProvider);
	}
}
