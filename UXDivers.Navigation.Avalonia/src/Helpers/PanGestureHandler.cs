using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using UXDivers.Navigation.Logging;

namespace UXDivers.Navigation.Avalonia.Helpers
{
	/// <summary>
	/// A helper class to manage pan gestures on Avalonia controls (involves left, top edges of screen).
	/// </summary>
	public class PanGestureHandler : DisposableObject
	{
		/// <summary>
		/// One logger is shared by every handler instance, and all its output is at Trace level.
		/// </summary>
		private static readonly IInternalLogger Logger = InternalLog.ForContext<PanGestureHandler>();
		private readonly InputElement _target;
		private Point _startPosition;
		private bool _isTracking;
		private bool _isPanStarted;
		private Point _sourcePosition;

		/// <summary>
		/// THe threshold to consider a pan from the edge as a start of a back/next gesture.
		/// </summary>
		public double EdgeThreshold { get; set; } = 50;

		/// <summary>
		/// The threshold in pixels before a drag is considered a pan gesture
		/// </summary>
		public double InputThreshold { get; set; } = 5;

		/// <summary>
		/// Gets or sets whether the pan gesture handler is enabled.
		/// </summary>
		public bool IsEnabled { get; set; } = true;

		/// <summary>
		/// The EventArgs for PanGestureHandler events.
		/// </summary>
		public class PanGestureEventArgs : EventArgs
		{
			/// <summary>
			/// Creates a new instance of PanGestureEventArgs.
			/// </summary>
			/// <param name="deltaX">The X delta of the pan gesture.</param>
			/// <param name="deltaY">The Y delta of the pan gesture.</param>
			/// <param name="startPosition">The starting position of the pan gesture.</param>
			/// <param name="currentPosition">The current position of the pan gesture.</param>
			/// <param name="sourcePosition">The source position of the pan gesture.</param>
			public PanGestureEventArgs(double deltaX, double deltaY, Point startPosition, Point currentPosition, Point sourcePosition)
			{
				DeltaX = deltaX;
				DeltaY = deltaY;
				StartPosition = startPosition;
				CurrentPosition = currentPosition;
				SourcePosition = sourcePosition;
			}

			/// <summary>
			/// The X delta of the pan gesture.
			/// </summary>
			public double DeltaX { get; }

			/// <summary>
			/// The Y delta of the pan gesture.
			/// </summary>
			public double DeltaY { get; }

			/// <summary>
			/// The starting position of the pan gesture.
			/// </summary>
			public Point StartPosition { get; }

			/// <summary>
			/// The current position of the pan gesture.
			/// </summary>
			public Point CurrentPosition { get; }

			/// <summary>
			/// The source position of the pan gesture.
			/// </summary>
			public Point SourcePosition { get; }
		}



		/// <summary>
		/// Initializes a new instance of the <see cref="PanGestureHandler"/> class.
		/// </summary>
		/// <param name="target">The <see cref="InputElement"/> on which to attach the pan gesture handler.</param>
		public PanGestureHandler(InputElement target)
		{
			// The pointer handlers are registered in the constructor and removed only when the
			// handler is disposed.
			_target = target ?? throw new ArgumentNullException(nameof(target));

			// Tunnel routing lets this handler see presses before child controls do, so a swipe
			// starting over a button can still be tracked.
			_target.AddHandler<PointerPressedEventArgs>(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
			_target.AddHandler<PointerEventArgs>(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel);
			_target.AddHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);
			_target.AddHandler<PointerCaptureLostEventArgs>(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Tunnel);
		}

		/// <summary>
		/// Occurs when the pan gesture is released.
		/// </summary>
		public event EventHandler<PanGestureEventArgs>? Released;

		/// <summary>
		/// Occurs when the pan gesture is started.
		/// </summary>
		public event EventHandler<PanGestureEventArgs>? Started;

		/// <summary>
		/// Occurs when the pan gesture is cancelled.
		/// </summary>
		public event EventHandler<PanGestureEventArgs>? Canceled;

		/// <summary>
		/// Occurs when the pan gesture is updated.
		/// </summary>
		public event EventHandler<PanGestureEventArgs>? Updated;

		protected InputElement Target => _target;

		protected virtual void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
		{
			Logger.Log(InternalLogLevel.Trace, "OnPointerCaptureLost - IsTracking: {0}, IsPanStarted: {1}", _isTracking, _isPanStarted);
			
			// A lost capture ends tracking whether or not a pan had started; Canceled fires only
			// once a pan had started.
			if (_isTracking)
			{
				e.Handled = true;

				// If we were in the middle of a pan gesture, raise the canceled event
				if (_isPanStarted)
				{
					Logger.Log(InternalLogLevel.Trace, "OnPointerCaptureLost - Pan was in progress, invoking Canceled event");
					// Both deltas are zero and the current position is set to the start position,
					// because no final pointer location is available here.
					var args = new PanGestureEventArgs(0, 0, _startPosition, _startPosition, _sourcePosition);
					Canceled?.Invoke(this, args);
					Logger.Log(InternalLogLevel.Trace, "OnPointerCaptureLost - Canceled event invoked");
				}
				
				_isTracking = false;
				_isPanStarted = false;

				// Capture is released so that later pointer events are no longer routed to the
				// target.
				e.Pointer.Capture(null);
				Logger.Log(InternalLogLevel.Trace, "OnPointerCaptureLost - Tracking stopped, capture cleared");
			}
			else
			{
				Logger.Log(InternalLogLevel.Trace, "OnPointerCaptureLost - Not tracking, ignoring");
			}
		}

		/// <summary>
		/// Called when the pointer is moved over the <see cref="Target"/>.
		/// </summary>
		protected virtual void OnPointerMoved(object? sender, PointerEventArgs e)
		{
			// _sourcePosition is the press point, so deltas are measured from where the finger
			// went down, not from where the pan was recognized.
			if (_isTracking && Target is Visual target)
			{
				e.Handled = true;

				var currentPosition = e.GetPosition(target);
				var deltaX = currentPosition.X - _sourcePosition.X;
				var deltaY = currentPosition.Y - _sourcePosition.Y;

				var distance = GetDistance(deltaX, deltaY);
				Logger.Log(InternalLogLevel.Trace, "OnPointerMoved - Current: ({0:F2}, {1:F2}), Delta: ({2:F2}, {3:F2}), Distance: {4:F2}", 
					currentPosition.X, currentPosition.Y, deltaX, deltaY, distance);
				Logger.Log(InternalLogLevel.Trace, "OnPointerMoved - IsPanStarted: {0}, InputThreshold: {1}", _isPanStarted, InputThreshold);

				// Movement shorter than InputThreshold leaves the gesture unstarted. With the
				// default of 5, a move of (3, 4) has distance 5 and starts the pan.
				if (!_isPanStarted && distance >= InputThreshold)
				{
					// Capture is taken only once the drag is recognized, so taps near the edge
					// still reach other controls.
					e.Pointer.Capture(Target);

					_isPanStarted = true;
					_startPosition = currentPosition;
					Logger.Log(InternalLogLevel.Trace, "OnPointerMoved - Pan gesture STARTED at ({0:F2}, {1:F2})", _startPosition.X, _startPosition.Y);

					var args = new PanGestureEventArgs(deltaX, deltaY, _startPosition, currentPosition, _sourcePosition);
					Started?.Invoke(this, args);
					Logger.Log(InternalLogLevel.Trace, "OnPointerMoved - Started event invoked");
				}

				// The move that starts the pan also raises Updated, so Started is always followed
				// by one Updated with the same deltas.
				if (_isPanStarted)
				{
					var args = new PanGestureEventArgs(deltaX, deltaY, _startPosition, currentPosition, _sourcePosition);
					Updated?.Invoke(this, args);
					Logger.Log(InternalLogLevel.Trace, "OnPointerMoved - Updated event invoked");
				}
			}
			else
			{
				Logger.Log(InternalLogLevel.Trace, "OnPointerMoved - Not processing (IsTracking: {0}, Target is Visual: {1})", _isTracking, Target is Visual);
			}
		}

		/// <summary>
		/// Determines whether the specified point is near the edge of the screen.
		/// </summary>
		/// <param name="point">The point to check.</param>
		/// <returns><c>true</c> if the point is near the edge of the screen; otherwise, <c>false</c>.</returns>
		protected virtual bool IsNearEdge(Point point)
		{
			// Only the X coordinate is checked, so only presses within EdgeThreshold of the left
			// edge qualify. With the default of 50, x = 50 counts and x = 50.1 does not.
			return point.X <= EdgeThreshold;
		}
		/// <summary>
		/// Called when the pointer is pressed down on the target.
		/// </summary>
		/// <param name="sender">The object that raised the event.</param>
		/// <param name="e">The event data.</param>
		protected virtual void OnPointerPressed(object? sender, PointerPressedEventArgs e)
		{
			Logger.Log(InternalLogLevel.Trace, "OnPointerPressed - IsEnabled: {0}", IsEnabled);
			
			// A disabled handler ignores new presses but does not stop a gesture that is already
			// being tracked.
			if (!IsEnabled)
			{
				Logger.Log(InternalLogLevel.Trace, "OnPointerPressed - Handler disabled, returning");
				return;
			}

			var position = e.GetPosition(Target);

			var isNearEdge = IsNearEdge(position);
			var isLeftButtonPressed = e.GetCurrentPoint(Target).Properties.IsLeftButtonPressed;
			
			Logger.Log(InternalLogLevel.Trace, "OnPointerPressed - Position: ({0:F2}, {1:F2})", position.X, position.Y);
			Logger.Log(InternalLogLevel.Trace, "OnPointerPressed - IsNearEdge: {0}, IsTracking: {1}, IsLeftButton: {2}", 
				isNearEdge, _isTracking, isLeftButtonPressed);

			// A second press while tracking is ignored, which keeps the first gesture's source
			// position.
			if (isNearEdge && !_isTracking && isLeftButtonPressed)
			{
				_isTracking = true;
				_isPanStarted = false;
				// Nothing is captured or handled at press time, so the press still reaches the
				// control underneath.
				_sourcePosition = position;

				Logger.Log(InternalLogLevel.Trace, "OnPointerPressed - Starting tracking at position ({0:F2}, {1:F2})", position.X, position.Y);
			}
			else
			{
				Logger.Log(InternalLogLevel.Trace, "OnPointerPressed - Conditions not met for starting tracking");
			}
		}


		/// <summary>
		/// Release is not marked handled unless a pan had started, so a simple tap passes through.
		/// </summary>
		protected virtual void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
		{
			Logger.Log(InternalLogLevel.Trace, "OnPointerReleased - IsTracking: {0}, IsPanStarted: {1}", _isTracking, _isPanStarted);
			
			if (_isTracking && Target is Visual target)
			{
				var position = e.GetPosition(target);
				Logger.Log(InternalLogLevel.Trace, "OnPointerReleased - Position: ({0:F2}, {1:F2})", position.X, position.Y);

				if (_isPanStarted)
				{
					// As in Updated, the deltas run from the press point to the current point. A
					// rightward drag from 20 to 120 gives DeltaX = 100.
					var deltaX = position.X - _sourcePosition.X;
					var deltaY = position.Y - _sourcePosition.Y;
					e.Handled = true;
					_isTracking = false;
					e.Pointer.Capture(null);

					Logger.Log(InternalLogLevel.Trace, "OnPointerReleased - Final delta: ({0:F2}, {1:F2})", deltaX, deltaY);

					var args = new PanGestureEventArgs(deltaX, deltaY, _startPosition, position, _sourcePosition);
					Released?.Invoke(this, args);
					Logger.Log(InternalLogLevel.Trace, "OnPointerReleased - Released event invoked");
				}

				// The state is reset even when no pan started, so the next edge press can begin
				// tracking again.
				_isTracking = false;
				_isPanStarted = false;
				
				Logger.Log(InternalLogLevel.Trace, "OnPointerReleased - Tracking stopped, pointer capture released");
			}
			else
			{
				Logger.Log(InternalLogLevel.Trace, "OnPointerReleased - Not processing (IsTracking: {0}, Target is Visual: {1})", 
					_isTracking, Target is Visual);
			}
		}

		/// <summary>
		/// Disposes the managed resources used by the PanGestureHandler.
		/// </summary>
		protected override void DisposeManagedResources()
		{
			// Detach event handlers from the target
			_target.RemoveHandler<PointerPressedEventArgs>(InputElement.PointerPressedEvent, OnPointerPressed);
			// Each removal must match its AddHandler call; a handler left attached would keep this
			// object reachable from the target.
			_target.RemoveHandler<PointerEventArgs>(InputElement.PointerMovedEvent, OnPointerMoved);
			_target.RemoveHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent, OnPointerReleased);
			_target.RemoveHandler<PointerCaptureLostEventArgs>(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);


			// Call the base class's DisposeManagedResources method
			base.DisposeManagedResources();

		}
		private static double GetDistance(double deltaX, double deltaY)
		{
			return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
		}
	}
}
