/*
 * Shows a short notification that slides in from the bottom or top edge, stays for a set number of
 * seconds, then slides out and hides. Show stores the request, looks up the named parts, styles
 * the text and icon, and posts the animation sequence to the UI thread. Each request gets its own
 * CancellationTokenSource, and a newer Show, a press on the toast or the close button cancels the
 * running sequence. A run cleans up the press handler and callback only if its source is still the
 * current one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using UXDivers.Navigation.Avalonia.Helpers;

namespace Galdetix.LightningEye.SharedUI.Controls;

public partial class ToastControl : UserControl
{
	private const string BorderPartName = "PART_Border";
	private const string TextPartName = "PART_Text";
	private const string CloseButtonPartName = "PART_CloseButton";
	private const string IconPartName = "PART_Icon";

	private Border? _border;
	private TextBlock? _text;
	private ColoredSvg? _icon;
	private Button? _closeButton;
	/// <summary>
	/// Source for the current sequence. Show and Cancel replace it, and the sequence compares it by
	/// reference to decide whether it may clean up.
	/// </summary>
	private CancellationTokenSource? _cts;
	private Action? _lastOnPressAction;

	private ToastLocation _lastLocation = ToastLocation.Bottom;
	private int _lastSecondsOpen = 3;

	public ToastControl()
	{
		InitializeComponent();

		// The control registers as the toast host only when the dialog service implementation is
		// also an IDialogHost.
		if (ServiceLocator.Services.GetRequiredService<IDialogService>() is IDialogHost dialogHost)
		{
			dialogHost.RegisterToastHost(this);
		}

		IsVisible = false;
	}

	public void Show(ToastType type, string message, ToastLocation location = ToastLocation.Bottom, int secondsOpen = 3, Action? onPressAction = null)
	{
		// Cancelling the previous source first means only one toast sequence keeps running.
		_cts?.Cancel();
		var cts = new CancellationTokenSource();
		_cts = cts;

		_lastOnPressAction = onPressAction;
		_lastLocation = location;
		_lastSecondsOpen = secondsOpen;

		EnsureTemplateParts();

		// Without the border there is nothing to animate, so the request is dropped after its
		// settings are stored.
		if (_border is null)
		{
			return;
		}

		SetToast(type, message);

		// The returned task is discarded; the sequence catches its own cancellation exceptions.
		Avalonia.Threading.Dispatcher.UIThread.Post(() =>
		    {
			    _ = RunToastSequenceAsync(cts);
		    });
	}

	private void EnsureTemplateParts()
	{
		// Once the border is found, lookup is skipped, even if other parts were missing.
		if (_border is not null)
		{
			return;
		}

		_border = this.FindControl<Border>(BorderPartName);
		_text = this.FindControl<TextBlock>(TextPartName);
		_closeButton = this.FindControl<Button>(CloseButtonPartName);
		_icon = this.FindControl<ColoredSvg>(IconPartName);

		if (_closeButton is not null)
		{
			// Removing the handler before adding it stops a repeated lookup from attaching it
			// twice.
			_closeButton.Click -= OnCloseButtonClicked;
			_closeButton.Click += OnCloseButtonClicked;
		}
	}

	private async Task RunToastSequenceAsync(CancellationTokenSource cts)
	{
		if (_border is null)
		{
			return;
		}

		VerticalAlignment = _lastLocation == ToastLocation.Bottom
			                    ? VerticalAlignment.Bottom
			                    : VerticalAlignment.Top;

		IsVisible = true;

		try
		{
			// Ensure our handler isn't double-registered.
			RemoveHandler(PointerPressedEvent, OnToastPressed);
			AddHandler(PointerPressedEvent, OnToastPressed);

			// The second value, 0, is the target Y. Bottom slides from 100 to 0 and fades from 0
			// to 1; Top slides from -100 to 0.
			var (inFromY, inFromX) = _lastLocation == ToastLocation.Bottom
				                         ? (100, 0)
				                         : (-100, 0);

			var (outFromY, outToY) = _lastLocation == ToastLocation.Bottom
				                         ? (0, 100)
				                         : (0, -100);

			var inAnim = BuildAnim(inFromY, inFromX, 0.0, 1.0);
			await inAnim.RunAsync(_border, cts.Token);

			// The wait uses the same token, so a newer Show or Cancel ends it early and skips this
			// slide-out.
			await Task.Delay(TimeSpan.FromSeconds(_lastSecondsOpen), cts.Token);

			var outAnim = BuildAnim(outFromY, outToY, 1.0, 0.0);
			await outAnim.RunAsync(_border, cts.Token);

			IsVisible = false;
		}
		catch (OperationCanceledException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
		finally
		{
			// Cancel disposes the source, so reading its token can throw ObjectDisposedException.
			// Cleanup runs only if this source was not replaced, so a stale run cannot remove a
			// newer toast's handler or callback.
			if (ReferenceEquals(cts, _cts))
			{
				_lastOnPressAction = null;

				RemoveHandler(PointerPressedEvent, OnToastPressed);
			}
		}
	}

	public async Task Cancel()
	{
		_lastOnPressAction = null;

		if (_cts is not null)
		{
			_cts.Cancel();
			_cts.Dispose();
			_cts = null;
		}

		// A fresh source gives the slide-out its own token, which a later Show or Cancel can
		// interrupt.
		_cts = new CancellationTokenSource();

		if (_border is not null)
		{
			try
			{
				var (outFromY, outToY) = _lastLocation == ToastLocation.Bottom
					                         ? (0, 100)
					                         : (0, -100);

				var outAnim = BuildAnim(outFromY, outToY, 1.0, 0.0);
				await outAnim.RunAsync(_border, _cts.Token);
			}
			catch (OperationCanceledException)
			{
			}
		}

		IsVisible = false;
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);

		EnsureTemplateParts();
	}

	private async void OnToastPressed(object? sender, PointerPressedEventArgs e)
	{
		try
		{
			_lastOnPressAction?.Invoke();
		}
		finally
		{
			// Calling Cancel in finally dismisses the toast even if the callback throws.
			await Cancel();
		}
	}

	private void SetToast(ToastType type, string message)
	{
		if (_text is not null)
		{
			_text.Text = message;

			// Types other than ConfigChange and Error clear both classes.
			_text.Classes.Set("normal", type == ToastType.ConfigChange);
			_text.Classes.Set("error", type == ToastType.Error);
		}

		if (_icon is not null)
		{
			_icon.Classes.Set("normal", type == ToastType.ConfigChange);
			_icon.Classes.Set("error", type == ToastType.Error);
		}
	}

	private async void OnCloseButtonClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		await Cancel();
	}

	private static Avalonia.Animation.Animation BuildAnim(double fromY, double toY, double fromOpacity, double toOpacity)
	{
		// The animation is a 300 ms cubic ease. FillMode.Forward keeps the last keyframe values
		// after it ends, so the border stays at its final offset and opacity.
		var anim = new Avalonia.Animation.Animation
		{
			Duration = TimeSpan.FromMilliseconds(300),
			Easing = new CubicEaseInOut(),
			FillMode = FillMode.Forward
		};

		anim.Children.Add(new KeyFrame
		{
			Cue = new Cue(0.0),
			Setters =
			{
				new Setter(Visual.OpacityProperty, fromOpacity),
				new Setter(TranslateTransform.YProperty, fromY),
			}
		});
		anim.Children.Add(new KeyFrame
		{
			Cue = new Cue(1.0),
			Setters =
			{
				new Setter(Visual.OpacityProperty, toOpacity),
				new Setter(TranslateTransform.YProperty, toY),
			}
		});

		return anim;
	}
}
