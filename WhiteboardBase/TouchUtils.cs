/*
 * Lets the left mouse button drive WPF touch input, tracks the pointers in contact, and recognizes
 * taps. RegisterEvents hooks preview mouse and touch events on a root element. A press there
 * creates a MousePointerDevice, kept in an attached property of the root, which reports touch
 * down, move and up until release. Every touch down and up seen on the root, emulated or real,
 * updates PointerHandler's shared static contact list. Gesture records each device's down on
 * tap-enabled elements in a static dictionary and raises Tap on a quick, short lift, reusing
 * PointerHandler's entry for the device when it has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace WhiteboardBase
{
    /// <summary>
    /// Routed event arguments with one extra value; Gesture's Tap puts its List&lt;TapPoint&gt; in
    /// Parameter.
    /// </summary>
    public class ParamRoutedEventArgs<T> : RoutedEventArgs
    {
        public ParamRoutedEventArgs(RoutedEvent routedEvent, object source, T parameter)
            : base(routedEvent, source)
        {
            this.Parameter = parameter;
        }

        public T Parameter { get; }
    }
}

namespace WhiteboardBase.TouchUtils
{
    public enum PointerType
    {
        Mouse,
        Touch
    }

    /// <summary>
    /// A touch device that carries the left mouse button as touch on the elements it is
    /// registered on, so that touch handlers, taps and manipulations work with a mouse. A real
    /// touch is described by one too (of PointerType.Touch), which never reports input itself.
    /// </summary>
    public class MousePointerDevice : TouchDevice
    {
        /// <summary>
        /// The device of the press in progress on a registered root, null between presses; any
        /// local value, null included, also marks the root as registered.
        /// </summary>
        private static readonly DependencyProperty ActiveDeviceProperty = DependencyProperty.RegisterAttached(
            "ActiveDevice", typeof(MousePointerDevice), typeof(MousePointerDevice), new PropertyMetadata(null));

        /// <summary>
        /// Shared id counter; Interlocked.Increment gives each new device a distinct id even across
        /// threads.
        /// </summary>
        private static int lastId = 0x4D50;

        private readonly UIElement root;
        /// <summary>
        /// Last mouse position in the root's coordinates; GetTouchPoint translates it to the
        /// element asked for.
        /// </summary>
        private Point position;
        private TouchAction action;

        internal MousePointerDevice(PointerType pointerType, UIElement root)
            : base(Interlocked.Increment(ref lastId))
        {
            this.PointerType = pointerType;
            this.root = root;
        }

        public PointerType PointerType { get; }

        /// <summary>Makes the mouse act as touch on <paramref name="root"/> and below, and tracks the pointers in contact there.</summary>
        public static void RegisterEvents(UIElement root)
        {
            // A local value of ActiveDevice, null while the button is up, marks a registered root.
            if (root.ReadLocalValue(ActiveDeviceProperty) != DependencyProperty.UnsetValue)
                return;
            root.SetValue(ActiveDeviceProperty, null);
            // Each handler passes handledEventsToo, so input that inner elements mark handled
            // still drives the emulated touch and the contact list.
            root.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
            root.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMouseMove), true);
            root.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseUp), true);
            // Touch events raised by the emulated device reach these handlers too, so the contact
            // list holds mouse presses as well as fingers.
            root.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((s, e) => PointerHandler.Down(e.TouchDevice, root)), true);
            root.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((s, e) => PointerHandler.Up(e.TouchDevice)), true);
        }

        public override TouchPoint GetTouchPoint(IInputElement relativeTo)
        {
            // With no element given, the point is relative to the root visual of the active
            // source; if there is none, the root's own coordinates are used.
            var target = relativeTo as UIElement ?? this.ActiveSource?.RootVisual as UIElement;
            // Example: position (50, 20) in the root and a target placed at (10, 10) inside it
            // give (40, 10).
            var point = target != null && target != this.root ? this.root.TranslatePoint(this.position, target) : this.position;
            return new TouchPoint(this, point, new Rect(point, new Size(1, 1)), this.action);
        }

        public override TouchPointCollection GetIntermediateTouchPoints(IInputElement relativeTo)
        {
            // Moves are reported one at a time, so there are no points between two reports.
            return new TouchPointCollection();
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from a stylus or real touch carry a StylusDevice; skipping
            // them keeps a finger from also being reported as emulated touch.
            if (e.StylusDevice != null)
                return;
            var root = (UIElement)sender;
            // Ends any press still active on this root, for example one whose button-up was
            // missed, so at most one emulated device is active per root.
            End(root, e);
            var device = new MousePointerDevice(PointerType.Mouse, root) { position = e.GetPosition(root), action = TouchAction.Down };
            root.SetValue(ActiveDeviceProperty, device);
            // The active source is set before Activate, and the device is active before ReportDown
            // raises the touch events.
            device.SetActiveSource(PresentationSource.FromVisual(root));
            device.Activate();
            device.ReportDown();
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var root = (UIElement)sender;
            // Moves with the button up are ignored, because only a press in progress has a device
            // in the property.
            if (e.StylusDevice != null || !(root.GetValue(ActiveDeviceProperty) is MousePointerDevice device))
                return;
            device.position = e.GetPosition(root);
            device.action = TouchAction.Move;
            device.ReportMove();
        }

        private static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice == null)
                End((UIElement)sender, e);
        }

        private static void End(UIElement root, MouseEventArgs e)
        {
            if (!(root.GetValue(ActiveDeviceProperty) is MousePointerDevice device))
                return;
            // Cleared first, so later mouse moves no longer reach this device.
            root.SetValue(ActiveDeviceProperty, null);
            device.position = e.GetPosition(root);
            device.action = TouchAction.Up;
            device.ReportUp();
            // Deactivated only after ReportUp, so the up is delivered while the device is still
            // active.
            device.Deactivate();
        }
    }

    /// <summary>A pointer in contact: the device and whether it is a mouse or a finger.</summary>
    public class PointerEventArgs : EventArgs
    {
        public PointerEventArgs(MousePointerDevice device, TouchDevice source)
        {
            this.Device = device;
            this.Source = source;
        }

        public MousePointerDevice Device { get; }

        /// <summary>The touch device the input came from.</summary>
        public TouchDevice Source { get; }

        /// <summary>
        /// Read from Device, so a finger reads Touch even though Source is the real touch device.
        /// </summary>
        public PointerType PointerType => this.Device.PointerType;
    }

    /// <summary>The pointers in contact on the elements registered with MousePointerDevice, in the order they went down.</summary>
    public static class PointerHandler
    {
        /// <summary>
        /// One entry per touch device, in down order, shared by all registered roots; the first
        /// entry is the oldest pointer still in contact.
        /// </summary>
        private static readonly List<PointerEventArgs> contacts = new List<PointerEventArgs>();

        /// <summary>The first pointer still in contact; null when none is.</summary>
        public static PointerEventArgs CurrentPrimaryInContactPointerEventArgs => contacts.FirstOrDefault();

        internal static PointerEventArgs Find(TouchDevice device) => contacts.FirstOrDefault(c => c.Source == device);

        internal static void Down(TouchDevice device, UIElement root)
        {
            // A device already in contact is not added again; a mouse device is its own Device,
            // while a finger gets a new Touch-type MousePointerDevice that only describes it.
            if (Find(device) == null)
                contacts.Add(new PointerEventArgs(device as MousePointerDevice ?? new MousePointerDevice(PointerType.Touch, root), device));
        }

        internal static void Up(TouchDevice device)
        {
            // An unknown device removes nothing.
            contacts.RemoveAll(c => c.Source == device);
        }
    }

    /// <summary>One contact of a tap: its pointer and where it touched, in the tapped element's coordinates.</summary>
    public class TapPoint
    {
        public TapPoint(PointerEventArgs inputSource, Point position)
        {
            this.InputSource = inputSource;
            this.Position = position;
        }

        public PointerEventArgs InputSource { get; }

        public Point Position { get; }
    }

    public static class InputExtensions
    {
        /// <summary>The position of a mouse or touch input relative to <paramref name="relativeTo"/>.</summary>
        public static Point GetPosition(this InputEventArgs e, IInputElement relativeTo)
        {
            // Any input that is not touch is cast to mouse input, so other event args throw
            // InvalidCastException.
            return e is TouchEventArgs touch ? touch.GetTouchPoint(relativeTo).Position : ((MouseEventArgs)e).GetPosition(relativeTo);
        }
    }

    public delegate void TapEventHandler(object sender, ParamRoutedEventArgs<object> e);

    /// <summary>
    /// Taps on elements with IsTapEnabled: a contact lifted within 500 ms, less than 10 units from
    /// where it went down, raises Tap with the List&lt;TapPoint&gt; of that contact.
    /// </summary>
    public static class Gesture
    {
        public static readonly RoutedEvent TapEvent = EventManager.RegisterRoutedEvent(
            "Tap", RoutingStrategy.Bubble, typeof(TapEventHandler), typeof(Gesture));

        public static readonly DependencyProperty IsTapEnabledProperty = DependencyProperty.RegisterAttached(
            "IsTapEnabled", typeof(bool), typeof(Gesture), new PropertyMetadata(false, OnIsTapEnabledChanged));

        /// <summary>
        /// Pending down of each device: its TapPoint and the time it went down; OnTouchUp removes
        /// the entry.
        /// </summary>
        private static readonly Dictionary<TouchDevice, Tuple<TapPoint, DateTime>> downs = new Dictionary<TouchDevice, Tuple<TapPoint, DateTime>>();

        public static bool GetIsTapEnabled(UIElement element) => (bool)element.GetValue(IsTapEnabledProperty);

        public static void SetIsTapEnabled(UIElement element, bool value) => element.SetValue(IsTapEnabledProperty, value);

        public static void AddTapHandler(UIElement element, TapEventHandler handler) => element.AddHandler(TapEvent, handler);

        private static void OnIsTapEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            // Removing first keeps repeated true values from adding the handlers twice and leaves
            // none once the value is false.
            element.RemoveHandler(UIElement.TouchDownEvent, new EventHandler<TouchEventArgs>(OnTouchDown));
            element.RemoveHandler(UIElement.TouchUpEvent, new EventHandler<TouchEventArgs>(OnTouchUp));
            if ((bool)e.NewValue)
            {
                // handledEventsToo lets taps register on elements whose children handle touch.
                element.AddHandler(UIElement.TouchDownEvent, new EventHandler<TouchEventArgs>(OnTouchDown), true);
                element.AddHandler(UIElement.TouchUpEvent, new EventHandler<TouchEventArgs>(OnTouchUp), true);
            }
        }

        private static void OnTouchDown(object sender, TouchEventArgs e)
        {
            // Uses the contact's PointerEventArgs when the device went down on a registered root;
            // otherwise it builds one the way PointerHandler.Down does.
            var pointer = PointerHandler.Find(e.TouchDevice)
                ?? new PointerEventArgs(e.TouchDevice as MousePointerDevice ?? new MousePointerDevice(PointerType.Touch, (UIElement)sender), e.TouchDevice);
            // A second down of the same device replaces the stored one.
            downs[e.TouchDevice] = Tuple.Create(new TapPoint(pointer, e.GetTouchPoint((UIElement)sender).Position), DateTime.Now);
        }

        private static void OnTouchUp(object sender, TouchEventArgs e)
        {
            // An up without a recorded down raises nothing.
            if (!downs.TryGetValue(e.TouchDevice, out var down))
                return;
            downs.Remove(e.TouchDevice);
            var element = (UIElement)sender;
            var position = e.GetTouchPoint(element).Position;
            // Both limits are strict: a down at (0, 0) and an up at (6, 8) lie exactly 10 apart
            // and make no tap, nor does a lift after exactly 500 ms.
            if ((position - down.Item1.Position).Length < 10 && DateTime.Now - down.Item2 < TimeSpan.FromMilliseconds(500))
                element.RaiseEvent(new ParamRoutedEventArgs<object>(TapEvent, element, new List<TapPoint> { down.Item1 }));
        }
    }
}
