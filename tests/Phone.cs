using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>An app on the stand-in phone: a fresh store and a page whose content is a grid.</summary>
    public abstract class PhoneApp : IDisposable
    {
        protected readonly PhoneApplicationPage Page;
        protected readonly Grid Layout;

        protected PhoneApp()
        {
            PhoneHost.StorageFolder = Path.Combine(Path.GetTempPath(), "phone-tests", Guid.NewGuid().ToString("N"));
            lock (PhoneHost.Tasks)
                PhoneHost.Tasks.Clear();
            Page = PhoneHost.Invoke(() => new PhoneApplicationPage { Content = new Grid() });
            Layout = (Grid)Page.Content;
            PhoneHost.Start(Page);
        }

        /// <summary>Places an element on the page, created on the UI thread as an app does.</summary>
        protected T Place<T>(Func<T> create) where T : System.Windows.UIElement
        {
            return PhoneHost.Invoke(() =>
            {
                T element = create();
                Layout.Children.Add(element);
                return element;
            });
        }

        protected static T Task<T>() where T : class
        {
            Assert.True(PhoneHost.WaitFor(() => { lock (PhoneHost.Tasks) return PhoneHost.Tasks.OfType<T>().Any(); }), "no " + typeof(T).Name);
            lock (PhoneHost.Tasks)
                return PhoneHost.Tasks.OfType<T>().Last();
        }

        /// <summary>The element that the XAML around the given one names so, looked up on the UI thread.</summary>
        protected static T Named<T>(System.Windows.FrameworkElement element, string name)
        {
            return PhoneHost.Invoke(() => (T)element.FindName(name));
        }

        protected static Popup[] OpenPopups()
        {
            return PhoneHost.Invoke(() => { lock (Popup.OpenPopups) return Popup.OpenPopups.ToArray(); });
        }

        public virtual void Dispose()
        {
            PhoneHost.WaitIdle();
            PhoneHost.Invoke(() => { foreach (Popup popup in OpenPopups()) popup.IsOpen = false; });
            Exception unhandled;
            Assert.False(PhoneHost.UnhandledExceptions.TryDequeue(out unhandled), unhandled?.ToString());
        }
    }
}
