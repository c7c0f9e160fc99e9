/*
 * Keeps the window icon matched to the system's light or dark theme, setting it once at
 * construction and again each time the platform reports new color values.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace Galdetix.LightningEye.ServerApp.Views;



public partial class MainWindow : Window {
	public MainWindow () {
		this.InitializeComponent();

		IPlatformSettings? platformSettings = Avalonia.Application.Current?.PlatformSettings;

		if ( platformSettings != null ) {
			// Applies the current theme now, because the subscribed handler runs only on later
			// changes.
			this.UpdateIcon( platformSettings.GetColorValues().ThemeVariant );
			platformSettings.ColorValuesChanged += this.OnSystemThemeChanged;
		}
	}

	private void OnSystemThemeChanged ( object? sender, PlatformColorValues e ) {
		this.UpdateIcon( e.ThemeVariant );
	}

	private void UpdateIcon ( PlatformThemeVariant theme ) {
		// Any value other than Light selects the dark icon file.
		string iconFile = theme == PlatformThemeVariant.Light
			? "app-icon.ico"
			: "app-icon-dark.ico";

		System.Uri uri = new( $"avares://ServerApp/Assets/{iconFile}" );

		this.Icon = new WindowIcon( AssetLoader.Open( uri ) );
	}
}
