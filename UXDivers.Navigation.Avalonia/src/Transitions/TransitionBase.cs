/*
 * Base class for transitions. It implements ITransition explicitly and keeps the target passed to
 * PrepareTarget in a weak reference. Each interface call is then forwarded to a protected abstract
 * method that subclasses implement. Before PrepareTarget runs, or after the visual has been
 * collected, Target yields null.
 */
using Avalonia;
using System;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Animation;

namespace UXDivers.Navigation.Avalonia.Transitions
{
    public abstract class TransitionBase : AvaloniaObject, ITransition
    {
        /// <summary>
        /// The reference is weak so that a transition does not keep a visual alive.
        /// </summary>
        private readonly WeakReference<Visual> _target;

        public TransitionBase()
        {
            _target = new WeakReference<Visual>(null!);
        }

        /// <summary>
        /// Despite its non-nullable type, Target returns null when no target was set or the target
        /// was collected. Subclasses check for this.
        /// </summary>
        protected Visual Target
        {
            get
            {
                _target.TryGetTarget(out var target);
                return target!;
            }
        }

        void ITransition.PrepareTarget(Visual target, ITransitionContext transitionContext)
        {
            // The target is stored before the subclass hook runs, so Target already returns it
            // inside PrepareTarget.
            _target.SetTarget(target);
            PrepareTarget(target, transitionContext);
        }

        void ITransition.ResetTarget()
        {
            // When resetting we keep the same target
            ResetTarget();
        }

        void ITransition.ApplyProgress(double progress)
        {
            ApplyProgress(progress);
        }

        Task ITransition.StartAsync(double progress, CancellationToken cancellationToken)
        {
            return StartAsync(progress, cancellationToken);
        }


        void ITransition.Complete()
        {
            Complete();
        }


        protected abstract void PrepareTarget(Visual target, ITransitionContext transitionContext);

        protected abstract void ResetTarget();

        protected abstract void ApplyProgress(double progress);

        protected abstract Task StartAsync(double progress, CancellationToken cancellationToken = default);

        protected abstract void Complete();
    }
}
