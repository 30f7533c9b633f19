// Stand-in for the MobFox ad SDK: once loaded, the control decides with no network from its own
// settings: test mode or a publisher id gets an ad (NewAd), no publisher id no ad (NoAd). A tap on
// an ad engages it (AdEngaged).
using System;
using System.Windows;

namespace MobFox.Ads
{
    public class NewAdEventArgs : EventArgs { }

    public class NoAdEventArgs : EventArgs { }

    public class AdEngagedEventArgs : EventArgs { }

    public class AdControl : FrameworkElement
    {
        private bool shown;

        public AdControl()
        {
            Loaded += (sender, e) =>
            {
                shown = TestMode || !string.IsNullOrEmpty(PublisherID);
                if (shown && NewAd != null)
                    NewAd(this, new NewAdEventArgs());
                else if (!shown && NoAd != null)
                    NoAd(this, new NoAdEventArgs());
            };
            MouseLeftButtonUp += (sender, e) =>
            {
                if (shown && AdEngaged != null)
                    AdEngaged(this, new AdEngagedEventArgs());
            };
        }

        public string PublisherID { get; set; }

        public bool TestMode { get; set; }

        public event EventHandler<NewAdEventArgs> NewAd;

        public event EventHandler<NoAdEventArgs> NoAd;

        public event EventHandler<AdEngagedEventArgs> AdEngaged;
    }
}
