// Stand-in for Silverlight's System.Windows core for the phone: dependency properties, elements
// and the live tree (Loaded when an element enters it), the application with its resources and
// root visual, and the value types the code uses. No layout or rendering: an element's RenderSize
// and ActualWidth/ActualHeight are its own Width and Height.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        /// <summary>The names registered by the XAML this object was loaded from.</summary>
        internal Dictionary<string, object> NameScope;

        public Dispatcher Dispatcher { get { return Deployment.UIDispatcher; } }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        /// <summary>
        /// This keeps any object without checking it against the property's type and calls no
        /// change callback. Silverlight rejects a value of the wrong type.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            values[dp] = value;
        }
    }

    public sealed class DependencyProperty
    {
        internal object DefaultValue;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            object value = typeMetadata != null ? typeMetadata.DefaultValue : null;
            if (value == null && propertyType.IsValueType)
                value = Activator.CreateInstance(propertyType);
            return new DependencyProperty { DefaultValue = value };
        }
    }

    public class PropertyMetadata
    {
        internal readonly object DefaultValue;

        public PropertyMetadata(object defaultValue)
        {
            DefaultValue = defaultValue;
        }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs(Exception errorException) { ErrorException = errorException; }

        public Exception ErrorException { get; private set; }
    }

    public enum Visibility { Visible, Collapsed }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
    }

    public struct Point
    {
        public double X, Y;

        public Point(double x, double y) { X = x; Y = y; }
    }

    public struct Size
    {
        public double Width, Height;

        public Size(double width, double height) { Width = width; Height = height; }

        /// <summary>An element's size is never empty here: it is its own Width and Height, or 0.</summary>
        public bool IsEmpty { get { return Width < 0; } }
    }

    public struct Duration
    {
        public readonly TimeSpan TimeSpan;

        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public double Value;
        public GridUnitType GridUnitType;
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }

        public string Path { get; private set; }
    }

    public sealed class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class UIElement : DependencyObject
    {
        private Visibility visibility;

        public Visibility Visibility
        {
            get { return visibility; }
            set { visibility = value; }
        }

        public double Opacity { get; set; } = 1;

        public Transform RenderTransform { get; set; }

        public Point RenderTransformOrigin { get; set; }

        public event MouseButtonEventHandler MouseLeftButtonUp;

        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;

        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;

        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        /// <summary>Host hook: a finger lifted on this element.</summary>
        public void Tap()
        {
            if (MouseLeftButtonUp != null)
                MouseLeftButtonUp(this, new MouseButtonEventArgs());
        }

        /// <summary>Host hook: a finger put down at the start point, moved and lifted at the end point.</summary>
        public void Swipe(Point start, Point end)
        {
            if (ManipulationStarted != null)
                ManipulationStarted(this, new ManipulationStartedEventArgs { ManipulationOrigin = start });
            if (ManipulationDelta != null)
                ManipulationDelta(this, new ManipulationDeltaEventArgs { ManipulationOrigin = end });
            if (ManipulationCompleted != null)
                ManipulationCompleted(this, new ManipulationCompletedEventArgs { ManipulationOrigin = end });
        }

        /// <summary>The elements this one holds in the tree.</summary>
        internal virtual IEnumerable<UIElement> LiveChildren { get { yield break; } }

        internal bool IsLive;

        /// <summary>Raises Loaded on this element and those it holds, once each entry into the live tree.</summary>
        internal void EnterTree()
        {
            if (IsLive)
                return;
            IsLive = true;
            FrameworkElement element = this as FrameworkElement;
            if (element != null)
                Dispatcher.BeginInvoke(() => { if (IsLive) element.RaiseLoaded(); });
            foreach (UIElement child in LiveChildren)
                child.EnterTree();
        }

        internal void LeaveTree()
        {
            if (!IsLive)
                return;
            IsLive = false;
            FrameworkElement element = this as FrameworkElement;
            if (element != null)
                Dispatcher.BeginInvoke(() => { if (!IsLive) element.RaiseUnloaded(); });
            foreach (UIElement child in LiveChildren)
                child.LeaveTree();
        }

        /// <summary>Moves an element that this one now holds (or no longer holds) into the same tree state.</summary>
        internal void Adopt(UIElement child, bool live)
        {
            if (child == null)
                return;
            if (live)
                child.EnterTree();
            else
                child.LeaveTree();
        }
    }

    public class FrameworkElement : UIElement
    {
        public FrameworkElement()
        {
            Width = double.NaN;
            Height = double.NaN;
        }

        public string Name { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public Thickness Margin { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public double ActualWidth { get { return double.IsNaN(Width) ? 0 : Width; } }

        public double ActualHeight { get { return double.IsNaN(Height) ? 0 : Height; } }

        public Size RenderSize { get { return new Size(ActualWidth, ActualHeight); } }

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        internal void RaiseLoaded()
        {
            if (Loaded != null)
                Loaded(this, new RoutedEventArgs());
        }

        internal void RaiseUnloaded()
        {
            if (Unloaded != null)
                Unloaded(this, new RoutedEventArgs());
        }

        /// <summary>
        /// This looks only at the names loaded onto this very object, so an element without its own
        /// NameScope finds nothing. Silverlight searches the namescope the element belongs to.
        /// </summary>
        public object FindName(string name)
        {
            object found = null;
            if (NameScope != null)
                NameScope.TryGetValue(name, out found);
            return found;
        }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        private UIElement rootVisual;

        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                rootVisual = value;
                value.EnterTree();
            }
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }
    }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    public static class MessageBox
    {
        /// <summary>What each shown message box asked: text, caption and buttons.</summary>
        public static readonly List<string[]> Shown = new List<string[]>();

        /// <summary>Host hook: the button the user presses on the next message boxes.</summary>
        public static MessageBoxResult Answer = MessageBoxResult.OK;

        /// <summary>
        /// This returns Answer at once and shows nothing, while on the phone the call blocks until
        /// the user presses a button. Answer comes back whatever buttons were asked for, so Cancel
        /// can come back from an OK-only box.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            lock (Shown)
                Shown.Add(new[] { messageBoxText, caption, button.ToString() });
            return Answer;
        }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        public static bool IsInDesignTool { get { return false; } }
    }
}
