/*
 * Turns pan gestures on a control into a horizontal Delta and into page-change events, using a
 * small state machine. Pan events go to DragStart, DragMove and DragRelease, which forward them to
 * the current State; each state moves things on by assigning Owner.State. Idle waits, and Dragging
 * follows the finger. ReleasingState and CustomAnimatingState animate Delta to a page edge or back
 * to zero, then raise ForwardRequested, BackRequested or Aborted. Stopped ignores all input while
 * the controller is disabled. Every Delta change raises Updated. PageSize follows the target's
 * width and is the unit for normalizing.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using UXDivers.Navigation.Avalonia.Helpers;

namespace UXDivers.Navigation.Avalonia.Controls;

internal class ShellTransitionController : DisposableObject
{
    private readonly Func<bool>? _canMoveNext;
    private readonly Func<bool>? _canMovePrev;
    private readonly PanGestureHandler _panGestureHandler;
    /// <summary>
    /// Normalized magnitude above which a drag that interrupts an animation completes the pending
    /// page change instead of resuming from the current Delta.
    /// </summary>
    private readonly double _redragThreshold;
    private readonly Control _target;
    private bool _isEnabled;
    private double _delta;

    /// <summary>
    /// Stays 1 until the first SizeChanged, so until then normalized values equal raw pixels.
    /// </summary>
    public double PageSize { get; set; } = 1;

    public ShellTransitionController(Control target, double redragThreshold = int.MaxValue,
        Func<bool>? canMoveNext = null, Func<bool>? canMovePrev = null)
    {
        _target = target;
        _redragThreshold = redragThreshold;
        _canMoveNext = canMoveNext;
        _canMovePrev = canMovePrev;
        _panGestureHandler = new PanGestureHandler(_target);
        _panGestureHandler.Started += OnPanStarted;
        _panGestureHandler.Updated += OnPanUpdated;
        _panGestureHandler.Released += OnPanReleased;
        _panGestureHandler.Canceled += OnPanCanceled;
        _target.SizeChanged += OnOwnerSizeChanged;
        // The controller starts in Idle while IsEnabled is still false; DragMove does nothing
        // until IsEnabled becomes true.
        State = new Idle(this);
    }

    public event EventHandler? Updated;
    public event EventHandler? ForwardRequested;
    public event EventHandler? BackRequested;
    public event EventHandler? Aborted;
    public event EventHandler<bool>? Started;

    public FlowDirection FlowDirection { get; set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value)
                return;

            _isEnabled = value;

            // Enabling re-enters Idle, which resets Delta. Disabling enters Stopped and zeroes
            // Delta, which raises Updated if Delta was not already zero.
            if (_isEnabled)
            {
                State = new Idle(this);
            }
            else
            {
                State = new Stopped(this);
                Delta = 0.0;
            }
        }
    }

    public bool IsIdle => State is Idle;

    public double Delta
    {
        get => _delta;
        set
        {
            // The exact-equality check keeps Updated from firing for assignments that change
            // nothing.
            if (_delta == value)
                return;

            _delta = value;
            Updated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Example: Delta -150 with PageSize 300 gives -0.5.
    /// </summary>
    public double NormalizedDelta => Normalize(Delta);

    private BaseState State { get; set; }

    public void DragStart(PanGestureHandler.PanGestureEventArgs e)
    {
        State.DragStart(e);
    }

    public void DragMove(PanGestureHandler.PanGestureEventArgs e)
    {
        State.DragMove(e);
    }

    public void DragRelease()
    {
        State.DragRelease();
    }

    protected override void DisposeManagedResources()
    {
        _panGestureHandler.Started -= OnPanStarted;
        _panGestureHandler.Updated -= OnPanUpdated;
        _panGestureHandler.Released -= OnPanReleased;
        _panGestureHandler.Canceled -= OnPanCanceled;
        _panGestureHandler.Dispose();
        _target.SizeChanged -= OnOwnerSizeChanged;

        base.DisposeManagedResources();
    }

    private void NotifyForwardRequested()
    {
        ForwardRequested?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyBackRequested()
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyAborted()
    {
        Aborted?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyStarted(bool isForward)
    {
        Started?.Invoke(this, isForward);
    }

    private double Normalize(double delta)
    {
        return delta / PageSize;
    }

    /// <summary>
    /// Only the horizontal component is used; y is ignored.
    /// </summary>
    private double GetAffectedValue(double x, double y)
    {
        return x;
    }

    private void OnPanStarted(object? sender, PanGestureHandler.PanGestureEventArgs e)
    {
        DragStart(e);
    }

    private void OnPanUpdated(object? sender, PanGestureHandler.PanGestureEventArgs e)
    {
        DragMove(e);
    }

    private void OnPanReleased(object? sender, PanGestureHandler.PanGestureEventArgs e)
    {
        DragRelease();
    }

    private void OnPanCanceled(object? sender, PanGestureHandler.PanGestureEventArgs e)
    {
        // A canceled pan is handled like a release, so Delta still snaps to a page edge or back to
        // zero.
        DragRelease();
    }

    private void OnOwnerSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        PageSize = e.NewSize.Width; 
    }

    #region States

    /// <summary>
    /// Overrides every entry point with a no-op, so calls made while disabled do not hit
    /// BaseState's exceptions.
    /// </summary>
    private class Stopped : BaseState
    {
        public Stopped(ShellTransitionController owner)
            : base(owner)
        {
        }

        public override void DragStart(PanGestureHandler.PanGestureEventArgs e)
        {
        }

        public override void DragRelease()
        {
        }

        protected override void OnDragMove(PanGestureHandler.PanGestureEventArgs e)
        {
        }
    }

    private class Idle : BaseState
    {
        private const double EdgeThreshold = 50.0;

        public Idle(ShellTransitionController owner)
            : base(owner)
        {
            // Entering Idle always returns Delta to 0 and raises Updated if it changed.
            Owner.Delta = 0;
        }

        public override void DragRelease()
        {
            // Cannot drag if in this state
        }

        public override void DragStart(PanGestureHandler.PanGestureEventArgs e)
        {
            // The sign of the normalized start offset fixes the direction Dragging allows.
            // Dragging's constructor reports a negative offset as a forward start.
            var affectedAxisToStart = Owner.GetAffectedValue(e.StartPosition.X - e.SourcePosition.X,
                e.StartPosition.Y - e.SourcePosition.Y);
            var normalized = Owner.Normalize(affectedAxisToStart);

            Owner.State = new Dragging(Owner, normalized);
        }

        protected override void OnDragMove(PanGestureHandler.PanGestureEventArgs e)
        {
            // Cannot drag if in this state
        }
    }

    private class Dragging : BaseState
    {
        private readonly double _startDeltaWhenAlreadyInMotion;
        private readonly double _normalizedDeltaToSource;
        private double _lastDelta;
        private double _delta;
        private DateTime _lastTimestamp;
        private TimeSpan _lastStepDuration;

        public Dragging(ShellTransitionController owner, double normalizedDeltaToSource, bool isAlreadyInMotion = false)
            : base(owner)
        {
            Owner.NotifyStarted(normalizedDeltaToSource < 0);

            _lastTimestamp = DateTime.Now;

            if (isAlreadyInMotion)
            {
                // Example: with a threshold of 0.3 and NormalizedDelta -0.4, ForwardRequested
                // fires and Delta resets to 0. Below the threshold, the new drag continues from
                // the current Delta.
                if (Math.Abs(Owner.NormalizedDelta) > Owner._redragThreshold)
                {
                    // This animation is above the threshold and, instead of restarting the drag,
                    // we just finish the animation (clearing the delta) and proceed as usual
                    if (Owner.NormalizedDelta < 0)
                    {
                        Owner.NotifyForwardRequested();
                    }
                    else
                    {
                        Owner.NotifyBackRequested();
                    }

                    Owner.Delta = 0;
                }
                else
                {
                    _startDeltaWhenAlreadyInMotion = owner.Delta;
                }
            }

            _normalizedDeltaToSource = normalizedDeltaToSource;
        }

        public override void DragRelease()
        {
            // Hands over the last step's distance and duration so ReleasingState can estimate the
            // release speed.
            Owner.State = new ReleasingState(Owner, _delta, _delta - _lastDelta, _lastStepDuration);
        }

        protected override void OnDragMove(PanGestureHandler.PanGestureEventArgs e)
        {
            var affectedAxisToMove = Owner.GetAffectedValue(e.DeltaX, e.DeltaY);

            // We add the value we started at
            // If we are not in motion this should be 0
            affectedAxisToMove += _startDeltaWhenAlreadyInMotion;

            double clampedDelta;

            // We now clamp the value to the direction
            if (_normalizedDeltaToSource >= 0)
            {
                // A drag with a non-negative start offset can only give Delta ≥ 0: a move to -20
                // becomes 0, while +40 stays 40.
                clampedDelta = Math.Max(0, affectedAxisToMove);
            }
            else
            {
                // The mirror case: a negative start offset keeps Delta ≤ 0.
                clampedDelta = Math.Min(0, affectedAxisToMove);
            }

            _lastDelta = _delta;
            _delta = clampedDelta;

            var now = DateTime.Now;
            // The time between the last two moves, which is used with the last step's distance for
            // the release speed.
            _lastStepDuration = now.Subtract(_lastTimestamp);
            _lastTimestamp = now;

            Owner.Delta = _delta;
        }
    }

    /// <summary>
    /// A new DragStart during an animation disposes the animation and switches to Dragging with
    /// isAlreadyInMotion set, so the drag picks up from the current Delta.
    /// </summary>
    private abstract class AnimatedState : BaseState
    {
        private IDisposable? _animation;

        public AnimatedState(ShellTransitionController owner)
            : base(owner)
        {
        }

        public override void DragStart(PanGestureHandler.PanGestureEventArgs e)
        {
            _animation?.Dispose();

            var affectedAxisToStart = Owner.GetAffectedValue(e.StartPosition.X - e.SourcePosition.X,
                e.StartPosition.Y - e.SourcePosition.Y);
            var normalized = Owner.Normalize(affectedAxisToStart);

            Owner.State = new Dragging(Owner, normalized, true);
        }

        /// <summary>
        /// Animates Delta from its current value to end with cubic easing. On success, the state
        /// becomes Idle, which zeroes Delta, before ForwardRequested, BackRequested or Aborted
        /// fires, so handlers see a reset controller. An unsuccessful run only completes the task
        /// with false.
        /// </summary>
        protected Task<bool> Animate(double end, bool forward, bool back, TimeSpan duration)
        {
            var result = new TaskCompletionSource<bool>();
            _animation = MELTANIXAnimation.RunAsync(x => { Owner.Delta = x; }, Owner.Delta, end, duration,
                new CubicEaseInOut(), succedded =>
                {
                    if (succedded)
                    {
                        Owner.State = new Idle(Owner);

                        if (forward)
                        {
                            Owner.NotifyForwardRequested();
                        }
                        else if (back)
                        {
                            Owner.NotifyBackRequested();
                        }
                        else
                        {
                            Owner.NotifyAborted();
                        }

                        result.TrySetResult(true);
                    }
                    else
                    {
                        result.TrySetResult(false);
                    }
                });

            return result.Task;
        }
    }

    private class ReleasingState : AnimatedState
    {
        /// <summary>
        /// How far ahead, in milliseconds, the release speed is projected to choose the target
        /// page.
        /// </summary>
        private const int FUTURE_POSITION_MILLISECONDS = 100;
        /// <summary>
        /// Duration in milliseconds of the snap animation.
        /// </summary>
        private const int PARKING_DURATION = 200;
        private readonly double _delta;
        private readonly double _speed;

        public ReleasingState(ShellTransitionController owner, double delta, double distance, TimeSpan timeSpan)
            : base(owner)
        {
            _delta = delta;

            // Ticks are 100 ns, so TicksPerMillisecond times pixels per tick gives pixels per ms:
            // 20 px over 100000 ticks (10 ms) is 2 px/ms. Max(…,1) avoids dividing by zero.
            _speed = TimeSpan.TicksPerMillisecond * distance / Math.Max(timeSpan.Ticks, 1);

            // Example: delta -100 at -2 px/ms gives a drift of -200, so the projected value is
            // -300. With PageSize 500 that normalizes to -0.6, which selects the next page.
            var drift = FUTURE_POSITION_MILLISECONDS * _speed;

            var result = owner.Normalize(_delta + drift);
            double end;

            bool forward = false, back = false;
            // Past half a page in either direction counts as a page change; anything between -0.5
            // and 0.5 snaps back to 0.
            bool prev = result > 0.5, next = result < -0.5;
            if(owner.FlowDirection == FlowDirection.RightToLeft)
            {
                // invert for right to left
                (next, prev) = (prev, next);
            }

            // Moving to a previous page
            if (prev)
            {
                // A missing callback allows the move. A refusal snaps Delta back to 0, and Aborted
                // fires.
                if (Owner._canMovePrev?.Invoke() ?? true)
                {
                    // Going back ends at +PageSize in left-to-right layouts and at -PageSize in
                    // right-to-left ones.
                    end = Owner.PageSize * (owner.FlowDirection == FlowDirection.RightToLeft ? -1 : 1);
                    back = true;
                }
                else
                {
                    end = 0;
                }
            }
            // Moving to the next page
            else if (next)
            {
                if (Owner._canMoveNext?.Invoke() ?? true)
                {
                    end = Owner.PageSize * (owner.FlowDirection == FlowDirection.RightToLeft ? 1 : -1);
                    forward = true;
                }
                else
                {
                    end = 0;
                }
            }
            else
            {
                end = 0;
            }

            // The returned task is not awaited here; the outcome is reported through the events.
            Animate(end, forward, back, TimeSpan.FromMilliseconds(PARKING_DURATION));
        }
    }

    /// <summary>
    /// A state that simulates the user holding "next" or "previous"
    /// </summary>
    private class CustomAnimatingState : AnimatedState
    {
        /// <summary>
        /// Going forward ends at -PageSize in left-to-right layouts. Passing !forward as back means
        /// success raises ForwardRequested or BackRequested, never Aborted.
        /// </summary>
        public CustomAnimatingState(ShellTransitionController owner, TimeSpan duration, bool forward)
            : base(owner)
        {
            double end;

            if (!forward)
            {
                end = Owner.PageSize * (owner.FlowDirection == FlowDirection.RightToLeft ? -1 : 1);
            }
            else
            {
                end = Owner.PageSize * (owner.FlowDirection == FlowDirection.RightToLeft ? 1 : -1);
            }

            // here we dont need the result of the animation, but we need the Task to be set (in case someone awaits)
            Task = Animate(end, forward, !forward, duration);
        }

        public Task Task { get; }
    }

    #endregion States

    #region Abstract Classes

    /// <summary>
    /// The default members throw ArgumentException for calls a state does not accept. Dragging, for
    /// example, inherits DragStart, so a second DragStart while dragging throws.
    /// </summary>
    private abstract class BaseState
    {
        protected BaseState(ShellTransitionController owner)
        {
            Owner = owner;
        }

        protected ShellTransitionController Owner { get; }

        public void DragMove(PanGestureHandler.PanGestureEventArgs e)
        {
            // Moves are dropped while the controller is disabled, whatever the current state.
            if (Owner.IsEnabled)
            {
                OnDragMove(e);
            }
        }

        public virtual void DragRelease()
        {
            throw new ArgumentException("Invalid state, cannot call DragRelease when in " + GetType().Name + " state.");
        }

        public virtual void DragStart(PanGestureHandler.PanGestureEventArgs e)
        {
            throw new ArgumentException("Invalid state, cannot call DragStart when in " + GetType().Name + " state.");
        }

        protected virtual void OnDragMove(PanGestureHandler.PanGestureEventArgs e)
        {
            throw new ArgumentException("Invalid state, cannot call DragMove when in " + GetType().Name + " state.");
        }
    }

    #endregion Abstract Classes
}
