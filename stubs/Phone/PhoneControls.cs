// Stand-in for Microsoft.Phone.Controls and System.Windows.Navigation: the WebBrowser without an
// HTML or script engine, and the application frame with its pages. NavigateToString, Navigate and
// Source raise Navigating (not for NavigateToString), Navigated and LoadCompleted on the UI thread;
// InvokeScript, on the UI thread only as on the phone, records the call and returns null; Notify
// plays the page's window.external.notify.
// Frame.Navigate("/Assembly;component/Page.xaml?query") creates the page that the XAML's x:Class
// names, fills its QueryString, calls OnNavigatedFrom/To and keeps a back stack.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class NotifyEventArgs : EventArgs
    {
        internal NotifyEventArgs(string value) { Value = value; }

        public string Value { get; private set; }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri) { Uri = uri; }

        public Uri Uri { get; private set; }
    }

    public sealed class WebBrowser : Control
    {
        /// <summary>Each InvokeScript call: the script name followed by its arguments.</summary>
        public readonly List<string[]> ScriptCalls = new List<string[]>();

        private Uri source;

        public bool IsScriptEnabled { get; set; }

        /// <summary>The HTML last given to NavigateToString.</summary>
        public string Html { get; private set; }

        public Uri Source
        {
            get { return source; }
            set { Navigate(value); }
        }

        public event EventHandler<NavigatingEventArgs> Navigating;

        public event EventHandler<NavigationEventArgs> Navigated;

        public event EventHandler<NavigationEventArgs> LoadCompleted;

        public event EventHandler<NotifyEventArgs> ScriptNotify;

        public void Navigate(Uri uri)
        {
            Dispatcher.BeginInvoke(() =>
            {
                NavigatingEventArgs navigating = new NavigatingEventArgs(uri);
                if (Navigating != null)
                    Navigating(this, navigating);
                if (navigating.Cancel)
                    return;
                source = uri;
                Html = null;
                Complete(uri);
            });
        }

        public void NavigateToString(string html)
        {
            Dispatcher.BeginInvoke(() =>
            {
                source = null;
                Html = html;
                Complete(null);
            });
        }

        private void Complete(Uri uri)
        {
            if (Navigated != null)
                Navigated(this, new NavigationEventArgs(uri));
            if (LoadCompleted != null)
                LoadCompleted(this, new NavigationEventArgs(uri));
        }

        /// <summary>
        /// Never runs script and ignores IsScriptEnabled; the phone's WebBrowser runs the named
        /// function in the loaded page and returns its result.
        /// </summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            if (!Dispatcher.CheckAccess())
                throw new UnauthorizedAccessException("Invalid cross-thread access.");
            lock (ScriptCalls)
                ScriptCalls.Add(new[] { scriptName }.Concat(args).ToArray());
            return null;
        }

        /// <summary>Host hook: the page calls window.external.notify(value).</summary>
        public void Notify(string value)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (ScriptNotify != null)
                    ScriptNotify(this, new NotifyEventArgs(value));
            });
        }
    }

    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }

    public class PhoneApplicationPage : UserControl
    {
        public PhoneApplicationPage()
        {
            NavigationService = new NavigationService();
            NavigationContext = new NavigationContext();
        }

        public Shell.IApplicationBar ApplicationBar { get; set; }

        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        public event EventHandler<CancelEventArgs> BackKeyPress;

        internal bool RaiseBackKeyPress()
        {
            CancelEventArgs e = new CancelEventArgs();
            if (BackKeyPress != null)
                BackKeyPress(this, e);
            return e.Cancel;
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }

        internal void NavigatedTo(Uri uri) { OnNavigatedTo(new NavigationEventArgs(uri)); }

        internal void NavigatedFrom(Uri uri) { OnNavigatedFrom(new NavigationEventArgs(uri)); }
    }

    public class PhoneApplicationFrame : Frame
    {
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
    }
}

namespace System.Windows.Controls
{
    public class Frame : ContentControl
    {
        private readonly Stack<KeyValuePair<Uri, object>> backStack = new Stack<KeyValuePair<Uri, object>>();
        private Uri currentSource;

        public bool CanGoBack { get { return backStack.Count > 0; } }

        /// <summary>
        /// Synchronous here: the page is created and shown before Navigate returns, whereas
        /// Silverlight's Frame navigates asynchronously.
        /// </summary>
        public bool Navigate(Uri source)
        {
            Type pageType = XamlLoader.ClassOf(source);
            if (pageType == null)
                throw new InvalidOperationException("No XAML page at " + source);
            object page = Activator.CreateInstance(pageType);
            Microsoft.Phone.Controls.PhoneApplicationPage phonePage = page as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (phonePage != null)
            {
                int query = source.OriginalString.IndexOf('?');
                if (query >= 0)
                    foreach (string pair in source.OriginalString.Substring(query + 1).Split('&'))
                    {
                        string[] kv = pair.Split(new[] { '=' }, 2);
                        phonePage.NavigationContext.QueryString[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                    }
            }
            if (Content != null)
                backStack.Push(new KeyValuePair<Uri, object>(currentSource, Content));
            Show(source, page);
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
                throw new InvalidOperationException("Nothing to go back to.");
            KeyValuePair<Uri, object> previous = backStack.Pop();
            Show(previous.Key, previous.Value);
        }

        private void Show(Uri source, object page)
        {
            Microsoft.Phone.Controls.PhoneApplicationPage from = Content as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (from != null)
                from.NavigatedFrom(source);
            currentSource = source;
            Content = page;
            Microsoft.Phone.Controls.PhoneApplicationPage to = page as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (to != null)
            {
                to.NavigationService.Frame = this;
                to.NavigatedTo(source);
            }
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri) { Uri = uri; }

        public Uri Uri { get; private set; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
    }

    public sealed class NavigationService
    {
        internal Frame Frame;

        public void GoBack()
        {
            Frame.GoBack();
        }
    }

    public sealed class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }
}
