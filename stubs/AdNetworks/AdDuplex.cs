// Stand-in for the AdDuplex ad SDK: once loaded, the control decides with no network from its own
// settings: test mode or an app id loads an ad (AdLoaded), no app id is a loading error
// (AdLoadingError). A tap on a loaded ad is a click (AdClick).
using System;
using System.Windows;

namespace AdDuplex
{
    public class AdLoadedEventArgs : EventArgs { }

    public class AdClickEventArgs : EventArgs { }

    public class AdLoadingErrorEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
    }

    public class AdControl : FrameworkElement
    {
        private bool loaded;

        public AdControl()
        {
            Loaded += (sender, e) =>
            {
                loaded = IsTest || !string.IsNullOrEmpty(AppId);
                if (loaded && AdLoaded != null)
                    AdLoaded(this, new AdLoadedEventArgs());
                else if (!loaded && AdLoadingError != null)
                    AdLoadingError(this, new AdLoadingErrorEventArgs { Error = new InvalidOperationException("No AdDuplex app id.") });
            };
            MouseLeftButtonUp += (sender, e) =>
            {
                if (loaded && AdClick != null)
                    AdClick(this, new AdClickEventArgs());
            };
        }

        public string AppId { get; set; }

        public bool IsTest { get; set; }

        public event EventHandler<AdLoadedEventArgs> AdLoaded;

        public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;

        public event EventHandler<AdClickEventArgs> AdClick;
    }
}
