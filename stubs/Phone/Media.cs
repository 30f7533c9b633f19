// Stand-in for Silverlight's System.Windows.Media (+Animation, +Imaging) on the phone: colours,
// brushes and transforms as plain values; a Storyboard's Begin sets each simple target (an object
// and one property name) to the animation's To, records each animation begun and raises Completed; images keep their bytes.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1;
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }

        public SolidColorBrush(Color color) { Color = color; }

        public Color Color { get; set; }
    }

    public class ImageBrush : Brush
    {
    }

    public class ImageSource : DependencyObject
    {
    }

    public class Transform : DependencyObject
    {
    }

    public class CompositeTransform : Transform
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public Uri UriSource { get; set; }

        /// <summary>The image's bytes, as read from the stream given to SetSource.</summary>
        public byte[] Data { get; private set; }

        public void SetSource(Stream streamSource)
        {
            MemoryStream copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Data = copy.ToArray();
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }

        public event EventHandler Completed;

        internal void RaiseCompleted()
        {
            if (Completed != null)
                Completed(this, EventArgs.Empty);
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }

        public double? To { get; set; }
    }

    public sealed class Storyboard : Timeline
    {
        private static readonly DependencyProperty TargetProperty = DependencyProperty.Register("Target", typeof(DependencyObject), typeof(Storyboard), null);
        private static readonly DependencyProperty TargetNameProperty = DependencyProperty.Register("TargetName", typeof(string), typeof(Storyboard), null);
        private static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.Register("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);

        public List<Timeline> Children { get; } = new List<Timeline>();

        /// <summary>Each animation begun, as "Target.Property From->To", where the host can read it.</summary>
        public static readonly List<string> Begun = new List<string>();

        public static void SetTarget(Timeline element, DependencyObject value) { element.SetValue(TargetProperty, value); }

        public static void SetTargetName(Timeline element, string name) { element.SetValue(TargetNameProperty, name); }

        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.SetValue(TargetPropertyProperty, path); }

        /// <summary>
        /// This sets each target to To at once and raises Completed before returning, whereas
        /// Silverlight moves the value over the Duration and raises Completed later. Only a
        /// DoubleAnimation with a To value and a plain CLR property name as its path takes effect.
        /// </summary>
        public void Begin()
        {
            foreach (Timeline child in Children)
            {
                DoubleAnimation animation = child as DoubleAnimation;
                PropertyPath path = (PropertyPath)child.GetValue(TargetPropertyProperty);
                if (animation == null || animation.To == null || path == null)
                    continue;
                object target = child.GetValue(TargetProperty);
                string name = (string)child.GetValue(TargetNameProperty);
                if (target == null && name != null && NameScope != null)
                    NameScope.TryGetValue(name, out target);
                lock (Begun)
                    Begun.Add((target == null ? "?" : ((target as FrameworkElement)?.Name ?? target.GetType().Name)) + "." + path.Path + " " + animation.From + "->" + animation.To);
                Reflection.PropertyInfo property = target == null ? null : target.GetType().GetProperty(path.Path);
                if (property != null)
                    property.SetValue(target, animation.To.Value);
            }
            RaiseCompleted();
        }

        /// <summary>
        /// This does nothing, so targets keep the To value. In Silverlight, Stop returns them to
        /// the values they had before the animation.
        /// </summary>
        public void Stop() { }
    }
}
