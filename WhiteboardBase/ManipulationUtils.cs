using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Artefact.Animation;

namespace WhiteboardBase
{
    public enum BoundingMode
    {
        None,
        Rectangle
    }

    /// <summary>How an element may be dragged: the enabled moves and the rectangle it is kept in, in its parent's coordinates.</summary>
    public class ManipulationOptions
    {
        public ManipulationModes ManipulationModes { get; set; } = ManipulationModes.All;

        public BoundingMode BoundingMode { get; set; }

        public Rect BoundingRect { get; set; }

        /// <summary>Whether a drag stops at the bounds.</summary>
        public bool LimitDragInBounding { get; set; }

        /// <summary>Whether the glide after a release stops at the bounds.</summary>
        public bool LimitInertiaInBounding { get; set; }

        /// <summary>The deceleration of the glide, in units per square millisecond.</summary>
        public double LinearDeceleration { get; set; } = 0.001;
    }

    /// <summary>The translation, scale and rotation that make up an element's matrix transform.</summary>
    public class ManipulationData
    {
        public Vector Translation { get; set; }

        public double Scale { get; set; } = 1d;

        public double Rotation { get; set; }

        public Matrix ToMatrix()
        {
            var matrix = Matrix.Identity;
            matrix.Scale(this.Scale, this.Scale);
            matrix.Rotate(this.Rotation);
            matrix.Translate(this.Translation.X, this.Translation.Y);
            return matrix;
        }
    }

    /// <summary>
    /// Dragging an element's MatrixTransform by touch (or the mouse, through MousePointerDevice)
    /// inside a bounding rectangle of its parent, with its own ordered ManipulationCompleted
    /// handlers, the last of which eases an element dropped outside the bounds back in.
    /// </summary>
    public static class ManipulationUtils
    {
        public static readonly DependencyPropertyKey IsInManipulationPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
            "IsInManipulation", typeof(bool), typeof(ManipulationUtils), new PropertyMetadata(false));

        public static readonly DependencyProperty IsInManipulationProperty = IsInManipulationPropertyKey.DependencyProperty;

        private static readonly DependencyProperty OptionsProperty = DependencyProperty.RegisterAttached(
            "Options", typeof(ManipulationOptions), typeof(ManipulationUtils), new PropertyMetadata(null));

        private static readonly DependencyProperty DataProperty = DependencyProperty.RegisterAttached(
            "Data", typeof(ManipulationData), typeof(ManipulationUtils), new PropertyMetadata(null));

        private static readonly DependencyProperty CompletedHandlersProperty = DependencyProperty.RegisterAttached(
            "CompletedHandlers", typeof(List<EventHandler<ManipulationCompletedEventArgs>>), typeof(ManipulationUtils), new PropertyMetadata(null));

        /// <summary>Gives the element a MatrixTransform that can be changed, keeping its present transform.</summary>
        public static void NormalizeMatrixTransform(UIElement element)
        {
            element.RenderTransform = new MatrixTransform(element.RenderTransform?.Value ?? Matrix.Identity);
        }

        public static void SetManipulationOptions(UIElement element, ManipulationOptions options)
        {
            bool first = element.GetValue(OptionsProperty) == null;
            element.SetValue(OptionsProperty, options);
            element.SetManipulationData(element.RenderTransform.Value.Decompose2D());
            if (!first)
                return;
            element.IsManipulationEnabled = true;
            element.SetValue(CompletedHandlersProperty, new List<EventHandler<ManipulationCompletedEventArgs>> { BringBackInBounds });
            element.ManipulationStarting += OnManipulationStarting;
            element.ManipulationDelta += OnManipulationDelta;
            element.ManipulationInertiaStarting += OnManipulationInertiaStarting;
            element.ManipulationCompleted += OnManipulationCompleted;
        }

        public static ManipulationData Decompose2D(this Matrix matrix)
        {
            return new ManipulationData
            {
                Translation = new Vector(matrix.OffsetX, matrix.OffsetY),
                Scale = Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12),
                Rotation = Math.Atan2(matrix.M12, matrix.M11) * 180d / Math.PI
            };
        }

        /// <summary>Sets where the next manipulation of the element starts from.</summary>
        public static void SetManipulationData(this UIElement element, ManipulationData data)
        {
            element.SetValue(DataProperty, data);
        }

        /// <summary>
        /// Puts <paramref name="handler"/> at <paramref name="index"/> among the element's own
        /// handlers of <paramref name="eventName"/> (ManipulationCompleted); they run in order until one handles the event.
        /// </summary>
        public static void InsertRouteEventHandler(this UIElement element, string eventName, EventHandler<ManipulationCompletedEventArgs> handler, int index)
        {
            var handlers = (List<EventHandler<ManipulationCompletedEventArgs>>)element.GetValue(CompletedHandlersProperty);
            handlers.Insert(Math.Min(index, handlers.Count), handler);
        }

        /// <summary>Whether the element lies partly outside its bounding rectangle, on the axes it moves along.</summary>
        public static bool IsElementOutsideBounding(this UIElement element)
        {
            var correction = GetCorrection(element, 0);
            return correction.X != 0 || correction.Y != 0;
        }

        /// <summary>
        /// Eases the element back inside its bounding rectangle, <paramref name="padding"/> units
        /// from the edge it crossed, in <paramref name="time"/> seconds, then calls <paramref name="onComplete"/>.
        /// </summary>
        public static void BringsElementInManipulationBoundary(this UIElement element, double time, double padding, Action onComplete)
        {
            var transform = (MatrixTransform)element.RenderTransform;
            var matrix = transform.Matrix;
            var correction = GetCorrection(element, padding);
            matrix.Translate(correction.X, correction.Y);
            ArtefactAnimator.AddEase(transform, MatrixTransform.MatrixProperty, matrix, time, AnimationTransitions.SineEaseOut)
                .OnComplete((s, p) => onComplete?.Invoke());
        }

        /// <summary>The move that brings the element inside its bounds shrunk by <paramref name="padding"/>, on its enabled axes.</summary>
        private static Vector GetCorrection(UIElement element, double padding)
        {
            var options = (ManipulationOptions)element.GetValue(OptionsProperty);
            if (options == null || options.BoundingMode != BoundingMode.Rectangle || !(VisualTreeHelper.GetParent(element) is Visual parent))
                return new Vector();
            var bounds = element.TransformToVisual(parent).TransformBounds(new Rect(element.RenderSize));
            var limit = options.BoundingRect;
            limit.Inflate(-Math.Min(padding, limit.Width / 2), -Math.Min(padding, limit.Height / 2));
            return new Vector(
                options.ManipulationModes.HasFlag(ManipulationModes.TranslateX) ? Correct(bounds.Left, bounds.Right, limit.Left, limit.Right) : 0,
                options.ManipulationModes.HasFlag(ManipulationModes.TranslateY) ? Correct(bounds.Top, bounds.Bottom, limit.Top, limit.Bottom) : 0);
        }

        private static double Correct(double start, double end, double min, double max)
        {
            if (start < min)
                return min - start;
            return end > max ? Math.Max(max - end, min - start) : 0;
        }

        private static void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            var element = (UIElement)sender;
            element.SetValue(IsInManipulationPropertyKey, true);
            e.ManipulationContainer = VisualTreeHelper.GetParent(element) as IInputElement;
            e.Mode = ((ManipulationOptions)element.GetValue(OptionsProperty)).ManipulationModes;
        }

        private static void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            var element = (UIElement)sender;
            var options = (ManipulationOptions)element.GetValue(OptionsProperty);
            var data = (ManipulationData)element.GetValue(DataProperty);
            var transform = (MatrixTransform)element.RenderTransform;
            var move = e.DeltaManipulation.Translation;
            data.Translation += new Vector(
                options.ManipulationModes.HasFlag(ManipulationModes.TranslateX) ? move.X : 0,
                options.ManipulationModes.HasFlag(ManipulationModes.TranslateY) ? move.Y : 0);
            transform.Matrix = data.ToMatrix();

            if (e.IsInertial ? options.LimitInertiaInBounding : options.LimitDragInBounding)
            {
                var correction = GetCorrection(element, 0);
                if (correction.X != 0 || correction.Y != 0)
                {
                    data.Translation += correction;
                    transform.Matrix = data.ToMatrix();
                    if (e.IsInertial)
                        e.Complete();
                }
            }
            e.Handled = true;
        }

        private static void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            var options = (ManipulationOptions)((UIElement)sender).GetValue(OptionsProperty);
            e.TranslationBehavior.DesiredDeceleration = options.LinearDeceleration;
        }

        private static void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            var handlers = (List<EventHandler<ManipulationCompletedEventArgs>>)((UIElement)sender).GetValue(CompletedHandlersProperty);
            foreach (var handler in handlers.ToArray())
            {
                if (e.Handled)
                    break;
                handler(sender, e);
            }
        }

        private static void BringBackInBounds(object sender, ManipulationCompletedEventArgs e)
        {
            var element = (UIElement)sender;
            element.SetValue(IsInManipulationPropertyKey, false);
            if (element.IsElementOutsideBounding())
                element.BringsElementInManipulationBoundary(0.5, 0, () => element.SetManipulationData(element.RenderTransform.Value.Decompose2D()));
        }
    }
}
