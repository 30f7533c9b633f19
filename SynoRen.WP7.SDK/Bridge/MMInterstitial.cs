/*
 * Bridge handlers that open an overlay browser at a given URL and that navigate the root page
 * back. Each queues its UI work on the dispatcher and returns success before that work has run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SynoRen.WP7.SDK.Bridge;
using Microsoft.Phone.Controls;
using Microsoft.Devices;
using Microsoft.Phone.Shell;
using System.Device.Location;

namespace SynoRen.WP7.SDK.Bridge
{
    class MMInterstitial : EVBETIAObject
    {
        static Action interstitialClosedAction;

        public EVBETIAResponse show(Dictionary<string, string> arguments)
        {
            Uri url;
            // A missing or relative url returns null, which Run turns into an error response.
            if(!arguments.ContainsKey("url") || !Uri.TryCreate(arguments["url"], UriKind.Absolute, out url))
                return null;
            
            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                // An open overlay is reused by navigating it, so a second overlay is not stacked
                // on top.
                if (MMOverlayView.CurrentOverlay != null)
                {
                    MMOverlayView.CurrentOverlay.MMOverlayViewBrowser.Navigate(url);
                }
                else
                {
                    // Expects the root visual to be a ContentControl hosting a
                    // PhoneApplicationPage; otherwise nothing opens.
                    PhoneApplicationPage rootPage = ((ContentControl)Application.Current.RootVisual).Content as PhoneApplicationPage;
                    if (rootPage == null)
                        return;

                    MMAdView.AdSettings adSettings = new MMAdView.AdSettings();
                    // Each new overlay starts from reset ad settings.
                    adSettings.Reset();
                    new MMOverlayView(rootPage, adSettings) { MMOverlayViewBrowser = { Source = url } }.Open();
                }
            });

            return EVBETIAResponse.ResponseWithSuccess();
        }

        public EVBETIAResponse close(Dictionary<string, string> arguments)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                PhoneApplicationPage rootPage = ((ContentControl)Application.Current.RootVisual).Content as PhoneApplicationPage;
                if (rootPage == null)
                    return;
                // Closing works by going back one entry in the root page's navigation history.
                rootPage.NavigationService.GoBack();
            });
            
            return EVBETIAResponse.ResponseWithSuccess();
        }
    }
}
