using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Data;
using Avalonia.Styling;

namespace UXDivers.Navigation.Avalonia.Helpers
{
	/// <summary>
	/// Represents an animation that interpolates between two values over a specified duration using an easing function.
	/// </summary>
	public class MELTANIXAnimation : Animatable, IDisposable
	{
		/// <summary>
		/// The direct property for the Progress property.
		/// </summary>
		private static readonly DirectProperty<MELTANIXAnimation, double> ProgressProperty =
			AvaloniaProperty.RegisterDirect<MELTANIXAnimation, double>(
				nameof(Progress),
				o => o.Progress,
				(o, v) => o.Progress = v,
				defaultBindingMode: BindingMode.OneWay);

		/// <summary>
		/// Represents the action delegate that is invoked when the animation progresses.
		/// </summary>
		private readonly Action<double> _onUpdate;

		/// <summary>
		/// The starting value for the animated value.
		/// </summary>
		private readonly double _start;

		/// <summary>
		/// The ending value of the animation.
		/// </summary>
		private readonly double _end;

		/// <summary>
		/// The duration of the animation.
		/// </summary>
		private readonly TimeSpan _duration;

		/// <summary>
		/// The easing function used for the CubicEaseInOut animation.
		/// </summary>
		private readonly CubicEaseInOut _easing;

		/// <summary>
		/// Represents the callback function to be invoked when the animation finishes.
		/// </summary>
		private readonly Action<bool>? _onFinish;
		private double _progress;
		private CancellationTokenSource? _cancellationTokenSource;

		static MELTANIXAnimation()
		{
			// Progress changes reach _onUpdate only through this class handler, which runs for
			// each value the animation sets.
			ProgressProperty.Changed.AddClassHandler<MELTANIXAnimation>((o, e) => o.OnProgressChanged());
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MELTANIXAnimation"/> class.
		/// </summary>
		/// <param name="onUpdate">The action to be performed on each animation update.</param>
		/// <param name="start">The starting value of the animation.</param>
		/// <param name="end">The ending value of the animation.</param>
		/// <param name="duration">The duration of the animation.</param>
		/// <param name="easing">The easing function to be applied to the animation.</param>
		/// <param name="onFinish">An optional action to be performed when the animation finishes.</param>
		private MELTANIXAnimation(Action<double> onUpdate, double start, double end, TimeSpan duration, CubicEaseInOut easing, Action<bool>? onFinish)
		{
			_onUpdate = onUpdate;
			_start = start;
			_end = end;
			_duration = duration;
			_easing = easing;
			_onFinish = onFinish;
		}

		/// <summary>
		/// Gets or sets the progress of the animation.
		/// </summary>
		/// <value>
		/// The progress of the animation, ranging from 0.0 to 1.0.
		/// </value>
		private double Progress
		{
			get => _progress;
			// SetAndRaise raises a change only when the value differs, so a repeated value does
			// not call _onUpdate again.
			set => SetAndRaise(ProgressProperty, ref _progress, value);
		}
		/// <summary>
		/// Runs the animation asynchronously.
		/// </summary>
		/// <param name="onUpdate">The action to be called on each progress update.</param>
		/// <param name="start">The starting value of the animation.</param>
		/// <param name="end">The ending value of the animation.</param>
		/// <param name="duration">The duration of the animation.</param>
		/// <param name="easing">The easing function to be applied to the animation.</param>
		/// <param name="onFinish">The action to be called when the animation finishes. Defaults to null.</param>
		/// <returns>An IDisposable object that can be used to cancel the animation.</returns>
		public static IDisposable RunAsync(Action<double> onUpdate, double start, double end, TimeSpan duration, CubicEaseInOut easing, Action<bool>? onFinish = null)
		{
			// The animation starts before the caller gets the handle back; disposing the handle
			// cancels the run.
			var animation = new MELTANIXAnimation(onUpdate, start, end, duration, easing, onFinish);
			// RunAsync is async void, so this call does not wait, and an exception thrown after
			// its first await cannot be observed by this caller.
			animation.RunAsync();
			return animation;
		}

		/// <summary>
		/// Disposes the animation and cancels any ongoing operations.
		/// </summary>
		public void Dispose()
		{
			// Cancel the animation
			_cancellationTokenSource?.Cancel();
		}

		/// <summary>
		/// Runs the animation asynchronously.
		/// </summary>
		private async void RunAsync()
		{
			// Cancel the previous cancellation token source (if any)
			_cancellationTokenSource?.Cancel();

			// Create a new cancellation token source
			_cancellationTokenSource = new CancellationTokenSource();

			// Create a new animation object
			var animation = new Animation
			{
				// Set the easing function and duration for the animation
				Easing = _easing,
				Duration = _duration,
			};

			// Add keyframes to the animation
			animation.Children.Add(new KeyFrame
			{
				Cue = new Cue(0), // Cue is a value between 0 and 1 that represents the progress of the animation
				Setters = { new Setter(ProgressProperty, _start) }, // Set the initial value of the property to _start
			});

			// Progress is interpolated from _start to _end, not from 0 to 1, so _onUpdate receives
			// the eased values themselves. For example, going from 0 to 300 passes through 150 at
			// the halfway point.
			animation.Children.Add(new KeyFrame
			{
				Cue = new Cue(1), // Cue is a value between 0 and 1 that represents the progress of the animation
				Setters = { new Setter(ProgressProperty, _end) }, // Set the final value of the property to _end
			});

			// Run the animation asynchronously
			await animation.RunAsync(this, _cancellationTokenSource.Token);
			// onFinish receives true only when the run was not cancelled. Dispose after a natural
			// finish has no effect on the value already reported.
			var cancellationRequested = _cancellationTokenSource.IsCancellationRequested;

			// Invoke the callback action when the animation is completed
			_onFinish?.Invoke(!cancellationRequested);
		}

		/// <summary>
		/// Invoked when the progress of the animation changes.
		/// </summary>
		private void OnProgressChanged()
		{
			// Invoke the update action with the new progress value
			_onUpdate(Progress);
		}
	}
}
