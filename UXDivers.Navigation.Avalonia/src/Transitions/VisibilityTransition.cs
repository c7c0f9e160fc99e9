/*
 * Switches a target's IsVisible between configured values instead of animating. PrepareTarget
 * records the current visibility and applies InitialIsVisible. StartAsync applies FinalIsVisible,
 * Complete applies InitialIsVisible again, and ResetTarget restores the recorded value.
 * ApplyProgress does nothing, so interactive progress leaves visibility unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace UXDivers.Navigation.Avalonia.Transitions
{
    /// <summary>
    /// Sets IsVisible when initializing and reset to the inverse when completing the transition.
    /// </summary>
    public class VisibilityTransition : TransitionBase
    {
        public static readonly DirectProperty<VisibilityTransition, bool> InitialIsVisibleProperty =
            AvaloniaProperty.RegisterDirect<VisibilityTransition, bool>(
                nameof(InitialIsVisible),
                o => o.InitialIsVisible,
                (o, v) => o.InitialIsVisible = v);

        public static readonly DirectProperty<VisibilityTransition, bool> FinalIsVisibleProperty =
            AvaloniaProperty.RegisterDirect<VisibilityTransition, bool>(
                nameof(FinalIsVisible),
                o => o.FinalIsVisible,
                (o, v) => o.FinalIsVisible = v);

        private bool _initialIsVisible;
        private bool _finalIsVisible;
        /// <summary>
        /// This is the visibility captured in PrepareTarget, which ResetTarget restores on abort.
        /// </summary>
        private bool _originalIsVisible;



        public bool InitialIsVisible
        {
            get => _initialIsVisible;
            set => SetAndRaise(InitialIsVisibleProperty, ref _initialIsVisible, value);
        }
        public bool FinalIsVisible
        {
            get => _finalIsVisible;
            set => SetAndRaise(FinalIsVisibleProperty, ref _finalIsVisible, value);
        }


        protected override void ApplyProgress(double progress)
        {
            // No interpolation needed for visibility transition
        }

        /// <summary>
        /// Complete writes InitialIsVisible, not FinalIsVisible. For example, with Initial true and
        /// Final false, the target is shown on prepare, hidden on start and shown again on
        /// complete.
        /// </summary>
        protected override void Complete()
        {
            // Target is null when PrepareTarget never ran or the visual has been collected.
            if (Target is null)
            {
                return;
            }

            Target.IsVisible = InitialIsVisible;
        }

        protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
        {
            // Store original visibility
            _originalIsVisible = target.IsVisible;

            // Set initial visibility
            target.IsVisible = InitialIsVisible;
        }

        protected override void ResetTarget()
        {
            if (Target is null)
            {
                return;
            }
            // Restore original visibility
            Target.IsVisible = _originalIsVisible;
        }

        /// <summary>
        /// Finishes synchronously with no delay. When there is no target, visibility is left
        /// unchanged.
        /// </summary>
        protected override Task StartAsync(double progress, CancellationToken cancellationToken = default)
        {
            if (Target is null)
            {
                return Task.FromResult(false);
            }

            // Set final visibility
            Target.IsVisible = FinalIsVisible;
            return Task.FromResult(true);
        }
    }
}
