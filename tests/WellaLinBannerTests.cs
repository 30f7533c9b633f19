/*
 * Tests the wellaLin.MMAdView banner. Once added to the page's layout, it requests an ad with its
 * Apid sent as sdkapid, loads the ad's HTML into its browser and raises MMAdSuccess. A CallForAd
 * with an unknown Apid raises MMAdFailure. Both events run on the UI thread. The second test
 * drives the 30-second refresh timer, which requests again while the page is shown and pauses
 * after NavigatedFrom and while an overlay is open.
 */
using System.Linq;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Xunit;

namespace Tests
{
    public class WellaLinBannerTests : SdkApp
    {
        [Fact]
        public void PlacedBannerRequestsOnLoadShowsTheAdAndCallsForAnotherOnDemand()
        {
            int mark = Server.Requests.Length;
            // offUiThread counts events raised away from the dispatcher thread, and it must stay
            // 0.
            int success = 0, failure = 0, offUiThread = 0;
            wellaLin.MMAdView banner = PhoneHost.Invoke(() => new wellaLin.MMAdView { Apid = "wellalin" });
            banner.MMAdSuccess += (s, e) => { success++; offUiThread += System.Windows.Deployment.Current.Dispatcher.CheckAccess() ? 0 : 1; };
            banner.MMAdFailure += (s, e) => { failure++; offUiThread += System.Windows.Deployment.Current.Dispatcher.CheckAccess() ? 0 : 1; };
            PhoneHost.Invoke(() => Layout.Children.Add(banner));

            WebBrowser browser = Named<WebBrowser>(banner, "MMAdViewBrowser");
            Assert.True(PhoneHost.WaitFor(() => browser.Html != null && browser.Html.Contains("ads.example/click/landing")));
            Assert.Equal(1, success);
            // The banner's Apid is sent as the sdkapid query value.
            Assert.Equal("wellalin", Query(Requests(mark, "/getAd.php5").Single())["sdkapid"]);

            banner.Apid = "unknown-apid";
            banner.CallForAd();
            Assert.True(PhoneHost.WaitFor(() => failure == 1));
            // A failed request still counts as a second ad request.
            Assert.Equal(2, Requests(mark, "/getAd.php5").Length);
            Assert.Equal(0, offUiThread);
        }
    
        [Fact]
        public void RefreshRunsUntilThePageIsLeftAndAgainWhenItIsBack()
        {
            int success = 0;
            wellaLin.MMAdView banner = PhoneHost.Invoke(() => new wellaLin.MMAdView { Apid = "wellalin", RefreshTimer = 30 });
            banner.MMAdSuccess += (s, e) => success++;
            PhoneHost.Invoke(() => Layout.Children.Add(banner));
            Assert.True(PhoneHost.WaitFor(() => success == 1));

            // Each elapse of 30 seconds on a shown page brings one more ad.
            System.Windows.Threading.DispatcherTimer.Elapse(System.TimeSpan.FromSeconds(30));
            Assert.True(PhoneHost.WaitFor(() => success == 2));

            // An elapse while the page is left requests nothing. After returning, the next elapse
            // gives the third success.
            PhoneHost.Invoke(() => banner.NavigatedFrom(Page));
            System.Windows.Threading.DispatcherTimer.Elapse(System.TimeSpan.FromSeconds(30));
            PhoneHost.Invoke(() => banner.NavigatedTo(Page));
            System.Windows.Threading.DispatcherTimer.Elapse(System.TimeSpan.FromSeconds(30));
            Assert.True(PhoneHost.WaitFor(() => success == 3));
            // Waits for idle so any extra refresh would be counted before checking for exactly
            // three.
            PhoneHost.WaitIdle();
            Assert.Equal(3, success);

            // An open overlay pauses the refresh; closing it resumes it.
            int mark = Server.Requests.Length;
            // Following the click link opens an overlay popup. While it is open, an elapse brings
            // no ad request within 500 ms, and after back closes it the next elapse brings the
            // fourth ad.
            Named<WebBrowser>(banner, "MMAdViewBrowser").Navigate(new System.Uri("http://ads.example/click/landing"));
            Assert.True(PhoneHost.WaitFor(() => OpenPopups().Length == 1));
            PhoneHost.WaitIdle();
            System.Windows.Threading.DispatcherTimer.Elapse(System.TimeSpan.FromSeconds(30));
            Assert.False(PhoneHost.WaitFor(() => Requests(mark, "/getAd.php5").Length > 0, 500));
            PhoneHost.PressBack();
            PhoneHost.WaitIdle();
            System.Windows.Threading.DispatcherTimer.Elapse(System.TimeSpan.FromSeconds(30));
            Assert.True(PhoneHost.WaitFor(() => success == 4));
        }
    }
}
