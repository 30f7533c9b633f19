// Stand-in for the PubCenter ad SDK (Microsoft.Advertising.Mobile.UI): once loaded, the control
// decides with no network from its own settings: an application and ad unit id (in test mode the
// provider's "test_client" and "TextAd") get an ad (AdRefreshed); a missing id, or the ad unit "nofill", gets
// the error "No ad available."; an id with white space in it gets the error "Invalid application
// or ad unit id." (ErrorOccurred). A tap on an ad engages it (IsEngagedChanged).
using System;
using System.Linq;
using System.Windows;

namespace Microsoft.Advertising
{
    public class AdErrorEventArgs : EventArgs
    {
        internal AdErrorEventArgs(Exception error) { Error = error; }

        public Exception Error { get; private set; }
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    public class AdControl : FrameworkElement
    {
        private bool refreshed;

        public AdControl(string applicationId, string adUnitId, bool isAutoRefreshEnabled)
        {
            ApplicationId = applicationId;
            AdUnitId = adUnitId;
            Loaded += (sender, e) =>
            {
                string error = null;
                if (string.IsNullOrEmpty(ApplicationId) || string.IsNullOrEmpty(AdUnitId) || AdUnitId == "nofill")
                    error = "No ad available.";
                else if (ApplicationId.Any(char.IsWhiteSpace) || AdUnitId.Any(char.IsWhiteSpace))
                    error = "Invalid application or ad unit id.";
                refreshed = error == null;
                if (refreshed && AdRefreshed != null)
                    AdRefreshed(this, EventArgs.Empty);
                else if (!refreshed && ErrorOccurred != null)
                    ErrorOccurred(this, new Microsoft.Advertising.AdErrorEventArgs(new Exception(error)));
            };
            MouseLeftButtonUp += (sender, e) =>
            {
                if (refreshed && IsEngagedChanged != null)
                    IsEngagedChanged(this, EventArgs.Empty);
            };
        }

        public string ApplicationId { get; private set; }

        public string AdUnitId { get; private set; }

        public string CountryOrRegion { get; set; }

        public bool IsAutoCollapseEnabled { get; set; }

        public event EventHandler AdRefreshed;

        public event EventHandler<Microsoft.Advertising.AdErrorEventArgs> ErrorOccurred;

        public event EventHandler IsEngagedChanged;
    }
}
