using Avalonia.Media.Fonts;
using System;

namespace Galdetix.LightningEye.SharedUI;

// ReSharper disable once InconsistentNaming
public sealed class SharedUIFontCollection : EmbeddedFontCollection
{
	/// <summary>
	/// Maps the fonts:SharedUIFonts key to font files embedded under the SharedUI assembly's
	/// Assets/Fonts folder.
	/// </summary>
	public SharedUIFontCollection()
		: base(new Uri(uriString: "fonts:SharedUIFonts", uriKind: UriKind.Absolute),
		       new Uri(uriString: "avares://SharedUI/Assets/Fonts", uriKind: UriKind.Absolute)) { }
}
