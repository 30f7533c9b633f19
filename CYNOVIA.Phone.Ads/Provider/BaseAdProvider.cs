using System;
using System.Windows;

namespace CYNOVIA.Phone.Ads.Provider
{
    /// <summary>
    /// One ad network for the app's ad rotator: the rotator asks for a banner with ProvideAd, places
    /// it, listens to NewAd, NoAd, AdError and AdEngaged to decide whether to try the next provider,
    /// and calls Clean when it drops the banner.
    /// </summary>
    public abstract class BaseAdProvider : DependencyObject
    {
        public abstract string Name { get; }

        public virtual bool IsTest { get; set; }

        public virtual string CountryCode { protected get; set; }

        public event EventHandler NewAd;

        public event EventHandler NoAd;

        public event EventHandler<ExceptionEventArgs> AdError;

        public event EventHandler AdEngaged;

        public abstract FrameworkElement ProvideAd();

        public abstract void Clean();

        protected void OnNewAd()
        {
            if (NewAd != null)
                NewAd(this, EventArgs.Empty);
        }

        protected void OnNoAd()
        {
            if (NoAd != null)
                NoAd(this, EventArgs.Empty);
        }

        protected void OnAdError(Exception error)
        {
            if (AdError != null)
                AdError(this, new ExceptionEventArgs(error));
        }

        protected void OnAdEngaged()
        {
            if (AdEngaged != null)
                AdEngaged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs the action on the UI thread: at once when already there, else posted to it.
        /// </summary>
        protected void ExecuteOnDispatcher(Action action)
        {
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// The error an AdError reports.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
