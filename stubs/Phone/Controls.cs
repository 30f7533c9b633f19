// Stand-in for Silverlight's controls on the phone (System.Windows.Controls, .Primitives, Shapes,
// Input): the elements the code and its XAML create, with the properties they set and the events
// they hook. No layout or drawing. An open Popup puts its child in the live tree.
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public Brush Background { get; set; }

        public Thickness BorderThickness { get; set; }

        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                Adopt(content as UIElement, false);
                content = value;
                Adopt(content as UIElement, IsLive);
            }
        }

        internal override IEnumerable<UIElement> LiveChildren
        {
            get { if (content is UIElement) yield return (UIElement)content; }
        }
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get { return content; }
            set
            {
                Adopt(content, false);
                content = value;
                Adopt(content, IsLive);
            }
        }

        internal override IEnumerable<UIElement> LiveChildren
        {
            get { if (content != null) yield return content; }
        }
    }

    public class UIElementCollection : List<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner) { this.owner = owner; }

        /// <summary>
        /// Only this Add moves an element into the live tree. Insert, Remove and Clear, inherited
        /// from List, leave the element's tree state as it was and raise no Loaded or Unloaded.
        /// Silverlight does raise these for a panel's children.
        /// </summary>
        public new void Add(UIElement element)
        {
            base.Add(element);
            owner.Adopt(element, owner.IsLive);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }

        public Brush Background { get; set; }

        public UIElementCollection Children { get; private set; }

        internal override IEnumerable<UIElement> LiveChildren { get { return Children; } }
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();

        /// <summary>
        /// This stores nothing. Silverlight keeps the row on the element and uses it to place the
        /// element in the grid's layout.
        /// </summary>
        public static void SetRow(FrameworkElement element, int value) { }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; }
    }

    public class Canvas : Panel
    {
        private static readonly DependencyProperty LeftProperty = DependencyProperty.Register("Left", typeof(double), typeof(Canvas), null);
        private static readonly DependencyProperty TopProperty = DependencyProperty.Register("Top", typeof(double), typeof(Canvas), null);

        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }

        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }

        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }

        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>Host hook: the user taps the button; a disabled button does not click.</summary>
        public void PerformClick()
        {
            if (IsEnabled && Click != null)
                Click(this, new RoutedEventArgs());
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }

        public double FontSize { get; set; }

        public Brush Foreground { get; set; }
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    /// <summary>
    /// Plays without decoding: a source opens when it is an MP4 whose movie header gives its length
    /// (the only field read), Position runs with the clock, and the media ends after that length;
    /// any other source fails.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        private DateTime started;
        private TimeSpan duration;
        private System.Threading.Timer end;

        public TimeSpan Position
        {
            get
            {
                if (end == null)
                    return TimeSpan.Zero;
                TimeSpan played = DateTime.UtcNow - started;
                return played < duration ? played : duration;
            }
        }

        public event RoutedEventHandler MediaOpened;

        public event RoutedEventHandler MediaEnded;

        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        /// <summary>
        /// Timing starts as soon as the source opens, as if AutoPlay were set, and nothing is
        /// decoded. This stub has no Play or Pause.
        /// </summary>
        public void SetSource(Stream stream)
        {
            TimeSpan? length = Mp4Duration(stream);
            stream.Dispose();
            Dispatcher.BeginInvoke(() =>
            {
                if (length == null)
                {
                    if (MediaFailed != null)
                        MediaFailed(this, new ExceptionRoutedEventArgs(new InvalidDataException("Not an MP4 with a movie header.")));
                    return;
                }
                duration = length.Value;
                started = DateTime.UtcNow;
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(_ => Dispatcher.BeginInvoke(() =>
                {
                    if (end == timer && MediaEnded != null)
                        MediaEnded(this, new RoutedEventArgs());
                }), null, duration, System.Threading.Timeout.InfiniteTimeSpan);
                end = timer;
                if (MediaOpened != null)
                    MediaOpened(this, new RoutedEventArgs());
            });
        }

        public void Stop()
        {
            if (end != null)
                end.Dispose();
            end = null;
        }

        /// <summary>The duration in an MP4's version 0 movie header ('mvhd'), or null.</summary>
        private static TimeSpan? Mp4Duration(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            byte[] data = copy.ToArray();
            // The scan starts at 4 because a box's 4-byte size comes before its type. After 'mvhd'
            // come a version byte of 0, 3 flag bytes and two 4-byte times, so the timescale sits
            // at i+16 and the duration at i+20, both big-endian: a timescale of 600 with 9000
            // units gives 15 s. A version 1 header, with 8-byte fields, is passed over, so such a
            // file fails here though Silverlight would play it.
            for (int i = 4; i + 24 <= data.Length; i++)
            {
                if (data[i] != 'm' || data[i + 1] != 'v' || data[i + 2] != 'h' || data[i + 3] != 'd' || data[i + 4] != 0)
                    continue;
                uint timescale = (uint)(data[i + 16] << 24 | data[i + 17] << 16 | data[i + 18] << 8 | data[i + 19]);
                uint units = (uint)(data[i + 20] << 24 | data[i + 21] << 16 | data[i + 22] << 8 | data[i + 23]);
                return timescale == 0 ? (TimeSpan?)null : TimeSpan.FromSeconds((double)units / timescale);
            }
            return null;
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class Popup : FrameworkElement
    {
        /// <summary>The popups open now, in the order they opened, as the phone's root shows them.</summary>
        public static readonly List<Popup> OpenPopups = new List<Popup>();

        private UIElement child;
        private bool isOpen;

        public UIElement Child
        {
            get { return child; }
            set
            {
                Adopt(child, false);
                child = value;
                Adopt(child, isOpen);
            }
        }

        public double HorizontalOffset { get; set; }

        public double VerticalOffset { get; set; }

        public event EventHandler Opened;

        public event EventHandler Closed;

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value)
                    return;
                isOpen = value;
                lock (OpenPopups)
                {
                    if (value)
                        OpenPopups.Add(this);
                    else
                        OpenPopups.Remove(this);
                }
                if (value)
                    EnterTree();
                else
                    LeaveTree();
                // As Silverlight does: queued on the UI thread, raised after the work at hand.
                Dispatcher.BeginInvoke(() =>
                {
                    EventHandler handler = value ? Opened : Closed;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                });
            }
        }

        internal override IEnumerable<UIElement> LiveChildren
        {
            get { if (child != null) yield return child; }
        }
    }
}

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
    }

    public class Rectangle : Shape
    {
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class ManipulationStartedEventArgs : RoutedEventArgs
    {
        public Point ManipulationOrigin { get; internal set; }
    }

    public class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public Point ManipulationOrigin { get; internal set; }
    }

    public class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public Point ManipulationOrigin { get; internal set; }
    }
}
