/*
 * Composes several child transitions into one. Preparing, applying progress, resetting and
 * completing are forwarded to every child in list order, so all children share one target and one
 * progress value. StartAsync runs the children either together or one after another, depending on
 * Strategy, which defaults to Parallel.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace UXDivers.Navigation.Avalonia.Transitions
{
    /// <summary>
    /// Parallel starts every child at once and waits for all of them. Sequential awaits each child
    /// before starting the next.
    /// </summary>
    public enum StoryboardStrategy
    {
        Parallel,
        Sequential
    }
    public class StoryboardTransition : TransitionBase
    {
        public StoryboardTransition()
        {
            Transitions = [];
        }

        /// <summary>
        /// The list reference can only be set at initialization, but its contents can still change.
        /// </summary>
        public global::Avalonia.Collections.AvaloniaList<ITransition> Transitions { get; init; }

        public StoryboardStrategy Strategy
        {
            get => GetValue(StrategyProperty);
            set => SetValue(StrategyProperty, value);
        }

        public static readonly StyledProperty<StoryboardStrategy> StrategyProperty =
            AvaloniaProperty.Register<StoryboardTransition, StoryboardStrategy>(
                nameof(Strategy),
                StoryboardStrategy.Parallel
                );

        protected override void ApplyProgress(double progress)
        {
            foreach (var transition in Transitions)
            {
                transition.ApplyProgress(progress);
            }
        }

        /// <summary>
        /// The call goes through each child's ITransition implementation, so children derived from
        /// TransitionBase record the target themselves.
        /// </summary>
        protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
        {
            foreach (var transition in Transitions)
            {
                transition.PrepareTarget(target, transitionContext);
            }
        }

        protected override void ResetTarget()
        {
            foreach (var transition in Transitions)
            {
                transition.ResetTarget();
            }
        }

        protected override async Task StartAsync(double progress, CancellationToken cancellationToken = default)
        {
            // A copy is taken before awaiting, so adding or removing children during a run does
            // not change which ones are started.
            List<ITransition> transitionsToAnimate = Transitions.ToList();

            if (Strategy == StoryboardStrategy.Parallel)
            {
                // Task.WhenAll waits for every child to finish, then surfaces any failure or
                // cancellation.
                await Task.WhenAll(transitionsToAnimate.Select(transition => transition.StartAsync(progress, cancellationToken)));
            }
            else
            {
                foreach (var transition in transitionsToAnimate)
                {
                    // A child that throws or is cancelled stops the remaining children from
                    // starting.
                    await transition.StartAsync(progress, cancellationToken);
                }
            }
        }

        protected override void Complete()
        {
            foreach (var transition in Transitions)
            {
                transition.Complete();
            }
        }
    }
}
