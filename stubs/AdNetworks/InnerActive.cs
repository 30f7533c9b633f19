// Stand-in for the InnerActive ad SDK (InneractiveAdSDK): DisplayAd decides at once, with no
// network, from the app id it is given: an id (the test id "IA_Test" among them) places a banner
// in the grid and answers true; an empty id is no fill and answers false.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace InneractiveAdSDK
{
    public class InneractiveAd : FrameworkElement
    {
        public enum IaAdType { IaAdType_Banner, IaAdType_Text, IaAdType_FullscreenBanner }

        public enum IaOptionalParams { Key_Age, Key_Gender, Key_Keywords, Key_Zipcode }

        /// <summary>The app id and optional parameters of this banner's request.</summary>
        public string AppId { get; private set; }

        public Dictionary<IaOptionalParams, string> OptionalParams { get; private set; }

        public static bool DisplayAd(string appId, IaAdType adType, Grid root, int reloadTime, Dictionary<IaOptionalParams, string> optionalParams)
        {
            if (string.IsNullOrEmpty(appId))
                return false;
            root.Children.Add(new InneractiveAd { AppId = appId, OptionalParams = optionalParams, Height = 80, Width = 480 });
            return true;
        }
    }
}
