/*
 * Maps font keys to FontInfo entries and loads bundled TrueType fonts from Avalonia assets as
 * SkiaSharp typefaces. GetFontURI turns a name into an asset URI under FontsDir. GetTypeface loads
 * a URI and caches the typeface by its absolute URI in a concurrent dictionary, so later calls
 * from any thread reuse it.
 */
using Avalonia.Platform;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.IO;
using TradeApp.Models.Configuration;

namespace TradeApp.Core.Utils
{
	internal static class FontsUtility
	{
		internal static readonly string SpecialFontDir = $"avares://{Program.DefaultAppName}/Assets/SpecialFont/";
		internal static readonly string FontsDir = $"avares://{Program.DefaultAppName}/Assets/Fonts/";
		/// <summary>
		/// Keys are compared ordinally, so lookups are case-sensitive. The setter is private, so
		/// only this class can replace the table, though callers can still change the dictionary's
		/// contents.
		/// </summary>
		internal static System.Collections.Generic.Dictionary<string, FontInfo> AvailableDOMFonts
		{
			get; private set;
		} = new(StringComparer.Ordinal)
		{
			{ "AnonymousPro" , new FontInfo("Anonymous pro", "Anonymous Pro") },
			{ "AzeretMono" , new FontInfo("Azeret", "Azeret Mono") },
			{ "B612Mono" , new FontInfo("B612", "B612 Mono") },
			{ "ChivoMono" , new FontInfo("Chivo", "Chivo Mono") },
			{ "Cousine" , new FontInfo("Cousine", "Cousine") },
			{ "CourierPrime" , new FontInfo("Courier prime", "Courier Prime") },
			{ "Exo2" , new FontInfo("Exo 2", "Exo 2") },
			{ "FiraCode" , new FontInfo("Fira code", "Fira Code") },
			{ "FiraMono" , new FontInfo("Fira", "Fira Mono") },
			{ "GeistMono" , new FontInfo("Geist", "Geist Mono") },
			{ "IBMPlexMono" , new FontInfo("IBM plex", "IBM Plex Mono") },
			{ "Inconsolata" , new FontInfo("Inconsolata", "Inconsolata") },
			{ "JetBrainsMono" , new FontInfo("JetBrains", "JetBrains Mono") },
			{ "Lekton" , new FontInfo("Lekton", "Lekton") },
			{ "MartianMono" , new FontInfo("Martian", "Martian Mono") },
			{ "OverpassMono" , new FontInfo("Overpass", "Overpass Mono") },
			{ "RedHatMono", new FontInfo("RedHat", "Red Hat Mono") },
			{ "RedditMono" , new FontInfo("Reddit", "Reddit Mono") },
			{ "RobotoMono" , new FontInfo("Roboto", "Roboto mono") },
			{ "Segoe UI Variable" , new FontInfo("Segoe UI Variable", "Segoe UI Variable Static Text") },
			{ "SometypeMono" , new FontInfo("Sometype", "Sometype mono") },
			{ "Sono", new FontInfo("Sono", "Sono Monospace") },
			{ "SourceCodePro" , new FontInfo("SourceCode pro", "Source Code Pro") },
			{ "SpaceMono" , new FontInfo("Space", "Space Mono") },
			{ "SplineSansMono" , new FontInfo("Spline sans", "Spline Sans Mono") },
			{ "UbuntuMono" , new FontInfo("Ubuntu", "Ubuntu Mono") },
			{ "UbuntuSansMono" , new FontInfo("Ubuntu Sans", "Ubuntu Sans") },
			{ "Verdana" , new FontInfo("Verdana", "Verdana") },
			{ "VictorMono" , new FontInfo("Victor", "Victor Mono") }
		};

		/// <summary>
		/// Nothing in this class removes or disposes cached typefaces, so they stay for the life of
		/// the process.
		/// </summary>
		private static readonly ConcurrentDictionary<string, SKTypeface> TypefaceCache = new(StringComparer.Ordinal);

		internal static Uri GetFontURI(string fontName)
				=> new(FontsDir + fontName + ".ttf");

		internal static SKTypeface? GetTypeface(Uri fontUri)
		{
			if(TypefaceCache.TryGetValue(fontUri.AbsoluteUri, out var cachedTypeface))
				return cachedTypeface;

			using Stream stream = AssetLoader.Open(fontUri);
			using var skData = SKData.Create(stream);
			// A null result, when Skia cannot parse the data, is returned without caching, so a
			// later call tries the load again.
			var typeface = SKTypeface.FromData(skData);

			// If another thread cached the same URI first, GetOrAdd returns the stored typeface,
			// so callers share the cached instance.
			return typeface is null
				? null
				: TypefaceCache.GetOrAdd(fontUri.AbsoluteUri, typeface);
		}
	}
}
