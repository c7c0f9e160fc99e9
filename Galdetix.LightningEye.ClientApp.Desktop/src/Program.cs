/*
 * Starts the Avalonia desktop app with the classic desktop lifetime and registers the shared UI
 * font collection. Any exception that escapes startup or the run loop is logged as fatal and then
 * rethrown, and Serilog is flushed on exit either way.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Serilog;
using System;
using System.Diagnostics;
using Galdetix.LightningEye.ClientApp;
using Galdetix.LightningEye.SharedUI;

namespace Galdetix.LightningEye.ClientApp.Desktop;

internal class Program
{
	[STAThread]
	public static void Main(string[] args)
	{
		try
		{
			BuildAvaloniaApp()
				.StartWithClassicDesktopLifetime(args)
				;

			return;
		}
		catch (Exception e)
		{
			try
			{
				Log.Fatal(e, messageTemplate: "Unhandled exception on main thread");
			}
			catch
			{
				// Falls back to trace output if Serilog itself throws, so the original exception
				// is still recorded.
				Trace.WriteLine($"Unhandled exception on main thread: {e}");
			}
			throw;
		}
		finally
		{
			try
			{
				Log.CloseAndFlush();
			}
			catch { }
		}
	}


	public static AppBuilder BuildAvaloniaApp() =>
		AppBuilder.Configure<App>()
		          .UsePlatformDetect()
		          .ConfigureFonts(fontManager => { fontManager.AddFontCollection(new SharedUIFontCollection()); })
		          .LogToTrace();
}
