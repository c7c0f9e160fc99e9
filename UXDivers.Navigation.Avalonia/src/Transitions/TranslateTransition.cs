/*
 * Slides a target visual between an initial and a final offset through a TranslateTransform placed
 * in the target's RenderTransform. PrepareTarget finds or creates that transform and records
 * enough to undo the change. ApplyProgress sets interpolated offsets directly for manual steps,
 * and CreateAnimation builds key frames that run from the current progress to the end. Complete
 * leaves the final offsets in place, while ResetTarget puts the RenderTransform back as it was
 * before PrepareTarget.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using System.Linq;

namespace UXDivers.Navigation.Avalonia.Transitions
{
    public class TranslateTransition : SimpleTransition
    {
        public static readonly StyledProperty<double> InitialXProperty =
            AvaloniaProperty.Register<TranslateTransition, double>(nameof(InitialX));

        public static readonly StyledProperty<double> InitialYProperty =
            AvaloniaProperty.Register<TranslateTransition, double>(nameof(InitialY));

        public static readonly StyledProperty<double> FinalXProperty =
            AvaloniaProperty.Register<TranslateTransition, double>(nameof(FinalX));

        public static readonly StyledProperty<double> FinalYProperty =
            AvaloniaProperty.Register<TranslateTransition, double>(nameof(FinalY));

        /// <summary>
        /// Decides what ResetTarget undoes: restore the recorded offsets when true, or remove or
        /// replace the added transform when false.
        /// </summary>
        private bool _isUsingExistingTranslate;
        private TranslateTransform? _translateTransform; // in use transform
        /// <summary>
        /// Only recorded when an existing translate is reused; otherwise these stay 0 and are not
        /// read.
        /// </summary>
        private double _originalTranslationX;
        private double _originalTranslationY;
        private bool _replacedRenderTransform;
        private ITransform? _originalRenderTransform;



        /// <summary>
        /// Properties are registered without a default, so any offset that is never set reads as 0.
        /// </summary>
        public double InitialX
        {
            get => GetValue(InitialXProperty);
            set => SetValue(InitialXProperty, value);
        }

        public double InitialY
        {
            get => GetValue(InitialYProperty);
            set => SetValue(InitialYProperty, value);
        }

        public double FinalX
        {
            get => GetValue(FinalXProperty);
            set => SetValue(FinalXProperty, value);
        }

        public double FinalY
        {
            get => GetValue(FinalYProperty);
            set => SetValue(FinalYProperty, value);
        }

        /// <summary>
        /// Reuses the first TranslateTransform already inside a TransformGroup and remembers its
        /// offsets; otherwise it adds a new translate transform.
        /// </summary>
        protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
        {
            // Clears what an earlier target left behind, so one instance can be prepared again for
            // another visual.
            _isUsingExistingTranslate = false;
            _originalTranslationX = 0;
            _originalTranslationY = 0;
            _translateTransform = null;
            _replacedRenderTransform = false;
            _originalRenderTransform = null;

            if (target.RenderTransform is TransformGroup tg)
            {
                // Only the first translate in the group is driven; any later ones keep their
                // values.
                var translate = tg.Children.OfType<TranslateTransform>().FirstOrDefault();
                if (translate != null)
                {
                    // The initial offsets set below overwrite the reused values; for example, X 30
                    // with InitialX 0 shows 0 during the transition, and ResetTarget brings it
                    // back to 30.
                    _isUsingExistingTranslate = true;
                    _translateTransform = translate;
                    _originalTranslationX = translate.X;
                    _originalTranslationY = translate.Y;
                }
                else
                {
                    // Appended after the group's existing children.
                    _translateTransform = new TranslateTransform(InitialX, InitialY);
                    tg.Children.Add(_translateTransform);
                }
            }
            else
            {
                tg = new TransformGroup();
                _translateTransform = new TranslateTransform(InitialX, InitialY);
                tg.Children.Add(_translateTransform);
                // A RenderTransform that is not a TransformGroup is replaced here and is
                // restored by ResetTarget.
                _replacedRenderTransform = true;
                _originalRenderTransform = target.RenderTransform;
                target.RenderTransform = tg;
            }

            // Set initial
            _translateTransform.X = InitialX;
            _translateTransform.Y = InitialY;

        }

        protected override void Complete()
        {
            base.Complete();
            // Does nothing when no transform is held, such as after ResetTarget has already
            // released it.
            if (Target is null || _translateTransform is null)
            {
               return;
            }
            // Complete does not restore recorded offsets, so a reused translate keeps FinalX and
            // FinalY.
            _translateTransform.X = FinalX;
            _translateTransform.Y = FinalY;
        }

        protected override void ResetTarget()
        {
            if (Target is null)
            {
                return;
            }

            if (!_isUsingExistingTranslate)
            {
                // Restores the replaced RenderTransform, or removes the added translate from an
                // existing group.
                if (_replacedRenderTransform)
                {
                    Target.RenderTransform = _originalRenderTransform;
                }
                else if (Target.RenderTransform is TransformGroup group && _translateTransform is not null)
                {
                    group.Children.Remove(_translateTransform);
                }
                // Dropping these references makes later Complete and ApplyProgress calls return
                // early until PrepareTarget runs again.
                _originalRenderTransform = null;
            }
            else if (_translateTransform is not null)
            {
                _translateTransform.X = _originalTranslationX;
                _translateTransform.Y = _originalTranslationY;
            }

            _translateTransform = null;
        }

        /// <summary>
        /// The first key frame begins at the value for the given progress, so a gesture stopped
        /// midway continues from where it is; with InitialX 0, FinalX 200 and progress 0.25, the
        /// animation starts at 50.
        /// </summary>
        protected override Animation CreateAnimation(Visual target, double progress)
        {
            // FillMode.Forward keeps the last key frame's values after the animation ends; the
            // full Duration is used whatever the starting progress, so a run starting at 0.75
            // covers a quarter of the distance in the same time.
            var animation = new Animation
            {
                FillMode = FillMode.Forward,
                Duration = Duration,
                Easing = Easing
            };

            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0d),
                Setters =
                {
                    new Setter(TranslateTransform.XProperty, CalculateValueForProgress(InitialX, FinalX, progress)),
                    new Setter(TranslateTransform.YProperty, CalculateValueForProgress(InitialY, FinalY, progress))
                }
            });
            // The end frame always uses the final offsets, whatever progress the first frame
            // starts from.
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1d),
                Setters =
                {
                    new Setter(TranslateTransform.XProperty, FinalX),
                    new Setter(TranslateTransform.YProperty, FinalY)
                }
            });

            return animation;
        }

        protected override void ApplyProgress(double progress)
        {
            // Does nothing before PrepareTarget or after ResetTarget.
            if (Target is null || _translateTransform is null)
            {
                return;
            }


            // Progress is not clamped here, so values outside 0..1 extrapolate; with InitialX 0,
            // FinalX 200 and progress 1.5, X becomes 300.
            _translateTransform.X = CalculateValueForProgress(InitialX, FinalX, progress);
            _translateTransform.Y = CalculateValueForProgress(InitialY, FinalY, progress);
        }

        /// <summary>
        /// Linear interpolation: start 100, end 300, progress 0.5 gives 200.
        /// </summary>
        private static double CalculateValueForProgress(double start, double end, double progress)
            => start + ((end - start) * progress);
    }
}
