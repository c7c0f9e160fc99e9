/*
 * Drives a navigation transition between an outgoing visual and an incoming one.
 * InitializeTransition records both visuals, preparing the appearing transition on the incoming
 * one and the disappearing transition on the outgoing one. After that, UpdateTransition pushes
 * interactive progress, AnimateTransition runs both transitions, CommitTransition completes at
 * once, and AbortTransition resets the targets. The running flag, both visuals and the
 * cancellation source are shared state that each ending path clears before raising
 * TransitionCompleted. Subclasses can pick transitions per visual by overriding the two Get
 * methods.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace UXDivers.Navigation.Avalonia.Transitions
{
    public class TransitionManager : AvaloniaObject, ITransitionManager
    {
        public static readonly DirectProperty<TransitionManager, ITransition?> AppearingTransitionProperty =
            AvaloniaProperty.RegisterDirect<TransitionManager, ITransition?>(
                nameof(AppearingTransition),
                o => o.AppearingTransition,
                (o, v) => o.AppearingTransition = v);

        public static readonly DirectProperty<TransitionManager, ITransition?> DisappearingTransitionProperty =
            AvaloniaProperty.RegisterDirect<TransitionManager, ITransition?>(
                nameof(DisappearingTransition),
                o => o.DisappearingTransition,
                (o, v) => o.DisappearingTransition = v);

        private ITransition? _appearingTransition;
        private ITransition? _disappearingTransition;
        private Visual? _fromVisual;
        private Visual? _toVisual;
        private bool _isTransitioning;
        /// <summary>
        /// This is the source of the current AnimateTransition run. It is replaced on each call and
        /// cancelled by abort, commit or a newer animation.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        public event EventHandler? TransitionStarted;
        public event EventHandler? TransitionCompleted;


        /// <summary>
        /// Transition applied to a control that is appearing as a result of a navigate in.
        /// </summary>
        public ITransition? AppearingTransition
        {
            get => _appearingTransition;
            set => SetAndRaise(AppearingTransitionProperty, ref _appearingTransition, value);
        }
        /// <summary>
        /// Transition applied to a control that is being removed as a result of a navigate in.
        /// </summary>
        public ITransition? DisappearingTransition
        {
            get => _disappearingTransition;
            set => SetAndRaise(DisappearingTransitionProperty, ref _disappearingTransition, value);
        }

        public bool IsTransitioning => _isTransitioning;


        /// <summary>
        /// Always returns true. Any transition already running is aborted first, which resets its
        /// targets. Either visual may be null, for example when there is no previous page, and that
        /// side is then skipped.
        /// </summary>
        public virtual bool InitializeTransition(Visual? from, Visual? to, ITransitionContext transitionContext)
        {
            // Abort any in-progress transition before starting a new one
            AbortTransition();
            _fromVisual = from;
            _toVisual = to;
            _isTransitioning = true;

            var appearingTransition = GetAppearingTransition(_toVisual);
            var disappearingTransition = GetDisappearingTransition(_fromVisual);

            if (to is not null && appearingTransition is not null)
            {
                appearingTransition.PrepareTarget(to, transitionContext);
            }

            if (from is not null && disappearingTransition is not null)
            {
                disappearingTransition!.PrepareTarget(from, transitionContext);
            }

            TransitionStarted?.Invoke(this, EventArgs.Empty);

            return true;
        }

        public virtual bool UpdateTransition(double progress)
        {
            if (!_isTransitioning)
            {
                return false;
            }

            // Progress is clamped to the range 0 to 1, so 1.3 becomes 1 and -0.2 becomes 0.
            progress = Math.Clamp(progress, 0, 1);
            var appearingTransition = GetAppearingTransition(_toVisual);
            var disappearingTransition = GetDisappearingTransition(_fromVisual);

            if (_toVisual is not null && appearingTransition is not null)
            {
                appearingTransition.ApplyProgress(progress);
            }

            if (_fromVisual is not null && disappearingTransition is not null)
            {
                disappearingTransition!.ApplyProgress(progress);
            }

            return true;
        }

        /// <summary>
        /// Returns false when nothing is running. Otherwise it cancels any animation, resets both
        /// targets, clears the state and raises TransitionCompleted.
        /// </summary>
        public virtual bool AbortTransition()
        {
            if (!_isTransitioning)
            {
                return false;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            RevertTransition();

            _isTransitioning = false;
            _fromVisual = null;
            _toVisual = null;

            TransitionCompleted?.Invoke(this, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Ends the transition at once. It cancels any running animation, then calls Complete on
        /// both transitions through FinishTransition. Returns false when nothing is running.
        /// </summary>
        public bool CommitTransition()
        {
            if (!_isTransitioning)
            {
                return false;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            FinishTransition();

            return true;
        }

        /// <summary>
        /// startProgress is passed to each transition's StartAsync, for example 0.4 when resuming a
        /// half-finished swipe.
        /// </summary>
        public virtual async Task<bool> AnimateTransition(double startProgress)
        {
            if (!_isTransitioning)
            {
                return false;
            }

            // Cancelling the previous source makes an earlier AnimateTransition call throw
            // OperationCanceledException. That call then sees the source has been replaced and
            // returns false, leaving the state to this call.
            _cancellationTokenSource?.Cancel();
            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource = cancellationTokenSource;

            var appearingTransition = GetAppearingTransition(_toVisual);
            var disappearingTransition = GetDisappearingTransition(_fromVisual);

            var transitionsToAnimate = new List<Task>();
            if (_toVisual is not null && appearingTransition is not null)
            {
                transitionsToAnimate.Add(appearingTransition.StartAsync(startProgress, _cancellationTokenSource.Token));
            }

            if (_fromVisual is not null && disappearingTransition is not null)
            {
                transitionsToAnimate.Add(disappearingTransition!.StartAsync(startProgress, _cancellationTokenSource.Token));
            }


            // With no applicable transitions, control goes straight to FinishTransition.
            if (transitionsToAnimate.Count > 0)
            {
                try
                {
                    await Task.WhenAll(transitionsToAnimate);
                }
                catch (OperationCanceledException)
                {
                    // A run cancelled by a newer animation, an abort or a commit leaves the state alone.
                    if (!ReferenceEquals(_cancellationTokenSource, cancellationTokenSource))
                    {
                        cancellationTokenSource.Dispose();
                        return false;
                    }

                    // This branch runs when the cancellation did not come from a replaced source.
                    // The targets are reset here and then still completed by FinishTransition
                    // below.
                    RevertTransition();
                }
                catch (Exception)
                {
                    // Any other exception aborts the transition, which resets the targets and
                    // clears the state.
                    AbortTransition();
                }

            }

            FinishTransition();

            return true;
        }

        /// <summary>
        /// By default the visual is ignored and the same configured transition is returned.
        /// Override to choose a transition per visual.
        /// </summary>
        protected virtual ITransition? GetAppearingTransition(Visual? visual)
            => AppearingTransition;

        protected virtual ITransition? GetDisappearingTransition(Visual? visual)
            => DisappearingTransition;

        private void RevertTransition()
        {
            var appearingTransition = GetAppearingTransition(_toVisual);
            var disappearingTransition = GetDisappearingTransition(_fromVisual);

            appearingTransition?.ResetTarget();
            disappearingTransition?.ResetTarget();
        }

        private void CompleteTransition()
        {
            var appearingTransition = GetAppearingTransition(_toVisual);
            var disappearingTransition = GetDisappearingTransition(_fromVisual);

            appearingTransition?.Complete();
            disappearingTransition?.Complete();
        }

        /// <summary>
        /// The finally block clears the state and raises TransitionCompleted even if a Complete
        /// call throws. That exception still propagates to the caller.
        /// </summary>
        private void FinishTransition()
        {
            try
            {
                CompleteTransition();
            }
            finally
            {
                _isTransitioning = false;
                _fromVisual = null;
                _toVisual = null;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                TransitionCompleted?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
