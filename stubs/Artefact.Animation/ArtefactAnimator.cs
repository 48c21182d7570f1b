// Replacement of the third-party Artefact.Animation library, written from its callers in this
// project (MenuWindow, RoomControl, ManipulationUtils) and not from the original: it eases
// dependency properties (double and Matrix) frame by frame with a WPF easing function.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Artefact.Animation
{
    public static class AnimationTransitions
    {
        public static readonly IEasingFunction SineEaseOut = new SineEase { EasingMode = EasingMode.EaseOut };
    }

    /// <summary>
    /// One running ease of a property towards a value; a newer ease of the same property of the
    /// same object replaces it.
    /// </summary>
    public class EaseObject
    {
        private readonly List<Action<EaseObject, double>> completed = new List<Action<EaseObject, double>>();

        internal DependencyObject Target;
        internal DependencyProperty Property;
        internal object From;
        internal object To;
        internal TimeSpan Duration;
        internal IEasingFunction Easing;
        internal DateTime Start;
        internal bool IsDone;

        public EaseObject OnComplete(Action<EaseObject, double> action)
        {
            if (this.IsDone)
                action(this, 1d);
            else
                this.completed.Add(action);
            return this;
        }

        internal void Complete()
        {
            this.IsDone = true;
            foreach (var action in this.completed)
                action(this, 1d);
        }

        /// <summary>Applies the value for the present moment and tells whether the ease is over.</summary>
        internal bool Step(DateTime now)
        {
            double progress = this.Duration <= TimeSpan.Zero ? 1d : Math.Min(1d, (now - this.Start).TotalMilliseconds / this.Duration.TotalMilliseconds);
            double eased = this.Easing?.Ease(progress) ?? progress;
            this.Target.SetValue(this.Property, Interpolate(this.From, this.To, progress >= 1d ? 1d : eased));
            return progress >= 1d;
        }

        private static object Interpolate(object from, object to, double k)
        {
            if (to is Matrix m2)
            {
                var m1 = (Matrix)from;
                return new Matrix(Lerp(m1.M11, m2.M11, k), Lerp(m1.M12, m2.M12, k), Lerp(m1.M21, m2.M21, k),
                    Lerp(m1.M22, m2.M22, k), Lerp(m1.OffsetX, m2.OffsetX, k), Lerp(m1.OffsetY, m2.OffsetY, k));
            }
            return Lerp(Convert.ToDouble(from), Convert.ToDouble(to), k);
        }

        private static double Lerp(double a, double b, double k) => a + (b - a) * k;
    }

    public static class ArtefactAnimator
    {
        private static readonly List<EaseObject> running = new List<EaseObject>();

        /// <summary>
        /// Eases <paramref name="property"/> of <paramref name="target"/> to <paramref name="value"/>
        /// in <paramref name="time"/> seconds; a time of 0 sets it at once.
        /// </summary>
        public static EaseObject AddEase(object target, DependencyProperty property, object value, double time, IEasingFunction easing = null)
        {
            var d = (DependencyObject)target;
            if (d is Freezable f && f.IsFrozen)
                throw new InvalidOperationException("A frozen object can't be animated.");

            running.RemoveAll(e => e.Target == d && e.Property == property);
            var ease = new EaseObject
            {
                Target = d,
                Property = property,
                From = d.GetValue(property),
                To = property.PropertyType == typeof(double) ? Convert.ToDouble(value) : value,
                Duration = TimeSpan.FromSeconds(time),
                Easing = easing,
                Start = DateTime.Now
            };
            if (ease.Step(ease.Start))
            {
                ease.Complete();
                return ease;
            }
            if (running.Count == 0)
                CompositionTarget.Rendering += OnRendering;
            running.Add(ease);
            return ease;
        }

        private static void OnRendering(object sender, EventArgs e)
        {
            var now = DateTime.Now;
            foreach (var ease in running.ToArray())
            {
                if (ease.Step(now))
                {
                    running.Remove(ease);
                    ease.Complete();
                }
            }
            if (running.Count == 0)
                CompositionTarget.Rendering -= OnRendering;
        }
    }

    public static class AnimationExtensions
    {
        /// <summary>
        /// Gives the element a render transform group of scale, rotate and translate, keeping the
        /// offset of a transform it already had.
        /// </summary>
        public static void NormalizeTransformGroup(this UIElement element)
        {
            if (GetTranslate(element) != null)
                return;
            var old = element.RenderTransform?.Value ?? Matrix.Identity;
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform());
            group.Children.Add(new RotateTransform());
            group.Children.Add(new TranslateTransform(old.OffsetX, old.OffsetY));
            element.RenderTransform = group;
        }

        public static EaseObject OffsetTo(this UIElement element, double x, double y, double time = 0, IEasingFunction easing = null)
        {
            element.NormalizeTransformGroup();
            var translate = GetTranslate(element);
            ArtefactAnimator.AddEase(translate, TranslateTransform.XProperty, x, time, easing);
            return ArtefactAnimator.AddEase(translate, TranslateTransform.YProperty, y, time, easing);
        }

        /// <summary>
        /// Eases the opacity; the element is made visible as the ease starts and collapsed when it
        /// ends at 0.
        /// </summary>
        public static EaseObject AutoAlphaCollapsedTo(this UIElement element, double alpha, double time = 0, IEasingFunction easing = null)
        {
            element.Visibility = Visibility.Visible;
            return ArtefactAnimator.AddEase(element, UIElement.OpacityProperty, alpha, time, easing)
                .OnComplete((s, p) =>
                {
                    if (alpha <= 0)
                        element.Visibility = Visibility.Collapsed;
                });
        }

        private static TranslateTransform GetTranslate(UIElement element)
        {
            return (element.RenderTransform as TransformGroup)?.Children.Count == 3
                ? ((TransformGroup)element.RenderTransform).Children[2] as TranslateTransform
                : null;
        }
    }
}
