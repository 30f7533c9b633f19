// Stand-in for the AdMob ad SDK (Google.AdMob.Ads.WindowsPhone7): once loaded, the banner decides
// with no network from its own settings: a test device (this device's id in TestDeviceIDs) or an
// ad unit id gets an ad (AdReceived); an empty ad unit id, or the id "nofill", gets NoFill; an id
// with white space in it is malformed and gets InvalidRequest (AdFailed). A tap on an ad opens the
// ad's screen (AdPresentingScreen) and then leaves the app for the advertiser (AdLeavingApplication).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Google.AdMob.Ads.WindowsPhone7
{
    public enum ErrorCode { InvalidRequest, NoFill, NetworkError, InternalError }

    public class AdException : Exception
    {
        public AdException(ErrorCode errorCode) : base(errorCode.ToString())
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; private set; }
    }
}

namespace Google.AdMob.Ads.WindowsPhone7.WPF
{
    public class BannerAd : FrameworkElement
    {
        private bool received;

        public BannerAd()
        {
            Loaded += (sender, e) =>
            {
                string device = Convert.ToBase64String((byte[])Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId"));
                if (TestDeviceIDs.Contains(device) || !string.IsNullOrEmpty(AdUnitID) && AdUnitID != "nofill" && !AdUnitID.Any(char.IsWhiteSpace))
                {
                    received = true;
                    if (AdReceived != null)
                        AdReceived(this, new RoutedEventArgs());
                }
                else if (AdFailed != null)
                    AdFailed(this, new AdException(string.IsNullOrEmpty(AdUnitID) || AdUnitID == "nofill" ? ErrorCode.NoFill : ErrorCode.InvalidRequest));
            };
            MouseLeftButtonUp += (sender, e) =>
            {
                if (!received)
                    return;
                if (AdPresentingScreen != null)
                    AdPresentingScreen(this, new RoutedEventArgs());
                if (AdLeavingApplication != null)
                    AdLeavingApplication(this, new RoutedEventArgs());
            };
        }

        public string AdUnitID { get; set; }

        public string LocationDescription { get; set; }

        public IList<string> TestDeviceIDs { get; } = new List<string>();

        public event RoutedEventHandler AdReceived;

        public event EventHandler<AdException> AdFailed;

        public event RoutedEventHandler AdPresentingScreen;

        public event RoutedEventHandler AdLeavingApplication;
    }
}
