/*
 * These xUnit tests drive a wellaLin.MMAdView banner hosted on a page and check where each link or
 * script notice sends the user. Each test either navigates the banner's inner browser or passes a
 * notice string through Notify. It then checks which launcher task was produced, which banner
 * events fired, and which popups are open. Some tests also check the app bar's visibility, the
 * accelerometer's running count or the scripts called in the overlay. The OpenOverlay helper is
 * the shared first step for most overlay tests.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Microsoft.Devices.Sensors;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Xunit;

namespace Tests
{
    public class WellaLinTests : PhoneApp
    {
        /// <summary>
        /// Every navigation that should be intercepted goes to this URI, and assertions compare
        /// sources and task fields against it.
        /// </summary>
        private static readonly Uri Landing = new Uri("http://landing.example/offer");

        private readonly wellaLin.MMAdView banner;
        private readonly WebBrowser bannerBrowser;

        public WellaLinTests()
        {
            banner = Place(() => new wellaLin.MMAdView { Apid = "wl-apid", RefreshTimer = -1 });
            // This child browser, found by its name inside the banner, is the one the tests
            // navigate and notify.
            bannerBrowser = Named<WebBrowser>(banner, "MMAdViewBrowser");
        }

        /// <summary>
        /// Snapshots the popups, navigates the banner and waits for the count to grow. Single then
        /// fails the test if more than one popup appeared.
        /// </summary>
        private Popup OpenOverlay()
        {
            Popup[] before = OpenPopups();
            bannerBrowser.Navigate(Landing);
            // Asserting on WaitFor stops the test here if no popup opens, instead of letting it
            // carry on with the old list.
            Assert.True(PhoneHost.WaitFor(() => OpenPopups().Length > before.Length));
            return OpenPopups().Except(before).Single();
        }

        [Fact]
        public void LinkInBannerOpensOverlayOnTheLandingPage()
        {
            int opened = 0;
            // Counting the event lets the test check that one navigation raises exactly one
            // overlay-opened event.
            banner.MMOverlayOpened += (s, e) => opened++;

            Popup overlay = OpenOverlay();

            WebBrowser overlayBrowser = Named<WebBrowser>(overlay, "MMOverlayViewBrowser");
            Assert.True(PhoneHost.WaitFor(() => Landing.Equals(overlayBrowser.Source)));
            Assert.Equal(1, opened);
            // The banner's own Source stays null, so the landing page loads only in the overlay
            // and not in the banner.
            Assert.Null(bannerBrowser.Source);
        }

        [Theory]
        [InlineData("shouldClickToMarketplace;http://x")]
        [InlineData("shouldClickToMovie;http://x")]
        [InlineData("shouldOverlay:false")]
        public void ScriptNoticesChooseWhereALinkOpens(string notice)
        {
            // The notice is sent before the navigation, so it decides which target the same
            // Landing link opens in.
            int marketplace = 0, browser = 0, video = 0;
            banner.MMMarketplaceOpened += (s, e) => marketplace++;
            banner.MMVideoPlayerOpened += (s, e) => video++;
            banner.MMBrowserOpened += (s, e) => browser++;
            bannerBrowser.Notify(notice);
            bannerBrowser.Navigate(Landing);

            if (notice.StartsWith("shouldClickToMarketplace"))
            {
                Assert.Equal(Landing.ToString(), Task<MarketplaceDetailTask>().ContentIdentifier);
                Assert.Equal(1, marketplace);
            }
            else if (notice.StartsWith("shouldClickToMovie"))
            {
                Assert.Equal(Landing, Task<MediaPlayerLauncher>().Media);
                Assert.Equal(1, video);
            }
            else
            {
                Assert.Equal(Uri.EscapeDataString(Landing.ToString()), Task<WebBrowserTask>().URL);
                Assert.Equal(1, browser);
            }
            // Waiting for idle lets any popup that opens asynchronously show up before the test
            // asserts that none are open.
            PhoneHost.WaitIdle();
            Assert.Empty(OpenPopups());
        }

        [Fact]
        public void MarketplaceAndMovieNoticesAndLinksOpenOnlyTheirTarget()
        {
            int video = 0;
            banner.MMVideoPlayerOpened += (s, e) => video++;

            // A shouldOpenMarketplace notice is expected to produce an escaped WebBrowserTask URL
            // rather than a MarketplaceDetailTask.
            bannerBrowser.Notify("shouldOpenMarketplace:http://market.example/app");
            Assert.Equal(Uri.EscapeDataString("http://market.example/app"), Task<WebBrowserTask>().URL);
            bannerBrowser.Notify("shouldOpenMovie:http://movie.example/clip.mp4");
            Assert.Equal(new Uri("http://movie.example/clip.mp4"), Task<MediaPlayerLauncher>().Media);
            // A plain link ending in .wmv is expected to start the video player without any notice
            // being sent first.
            bannerBrowser.Navigate(new Uri("http://landing.example/clip.wmv"));
            Assert.True(PhoneHost.WaitFor(() => video == 1));
            PhoneHost.WaitIdle();
            Assert.Empty(OpenPopups());

            // A relative link opens in the overlay.
            bannerBrowser.Notify("shouldOpen:offer.html");
            Assert.True(PhoneHost.WaitFor(() => OpenPopups().Length == 1));
            WebBrowser overlayBrowser = Named<WebBrowser>(OpenPopups()[0], "MMOverlayViewBrowser");
            // The overlay's Source equals the unresolved relative Uri, which means the target is
            // passed through exactly as given.
            Assert.True(PhoneHost.WaitFor(() => new Uri("offer.html", UriKind.Relative).Equals(overlayBrowser.Source)));
        }

        [Fact]
        public void OverlayHidesTheAppBarUntilClosedByButtonOrBackKey()
        {
            // The bar starts out visible so the test can see it hidden while the overlay is open
            // and shown again once it closes.
            ApplicationBar bar = new ApplicationBar { IsVisible = true };
            Page.ApplicationBar = bar;

            Popup overlay = OpenOverlay();
            Assert.False(bar.IsVisible);
            PhoneHost.Invoke(() => Named<Button>(overlay, "button").PerformClick());
            Assert.False(overlay.IsOpen);
            Assert.True(bar.IsVisible);

            overlay = OpenOverlay();
            Assert.False(bar.IsVisible);
            // The back key closes the overlay, and the frame still shows the same page, so it does
            // not navigate away.
            PhoneHost.PressBack();
            Assert.False(overlay.IsOpen);
            Assert.True(bar.IsVisible);
            Assert.Same(Page, PhoneHost.Frame.Content);
        }

        [Fact]
        public void SwipeRectangleForwardsTouchesAndMalformedOnesAreIgnored()
        {
            Popup overlay = OpenOverlay();
            WebBrowser overlayBrowser = Named<WebBrowser>(overlay, "MMOverlayViewBrowser");

            // The first notice has the non-numeric field "x" and the second has the negative value
            // -5; neither may add a popup.
            overlayBrowser.Notify("CreateSwipeRectangle:poster,10,x,50,60");
            overlayBrowser.Notify("CreateSwipeRectangle:poster,10,100,-5,60");
            PhoneHost.WaitIdle();
            Assert.Single(OpenPopups());

            // With these valid arguments the swipe popup is expected at a vertical offset of 280.
            overlayBrowser.Notify("CreateSwipeRectangle:poster,10,100,50,60");
            Assert.True(PhoneHost.WaitFor(() => OpenPopups().Length == 2));
            Popup swipe = OpenPopups()[1];
            Assert.Equal(280, swipe.VerticalOffset);
            // A swipe from (1,2) to (30,40) becomes a touchstart at its start point, then a
            // touchmove and a touchend at its end point, each sent as a touchWrapper script call.
            PhoneHost.Invoke(() => swipe.Child.Swipe(new Point(1, 2), new Point(30, 40)));

            string[] touches = overlayBrowser.ScriptCalls.Where(c => c[0] == "touchWrapper").Select(c => c[1]).ToArray();
            Assert.Equal(new[] { "type=touchstart&pageX=1&pageY=2", "type=touchmove&pageX=30&pageY=40", "type=touchend&pageX=30&pageY=40" }, touches);
            Assert.IsType<Rectangle>(swipe.Child);

            // One back press must close both the swipe popup and the overlay.
            PhoneHost.PressBack();
            Assert.True(PhoneHost.WaitFor(() => OpenPopups().Length == 0));
        }

        [Fact]
        public void AccelerometerRunsBetweenShouldAccelerateAndStopOrClose()
        {
            Popup overlay = OpenOverlay();
            WebBrowser overlayBrowser = Named<WebBrowser>(overlay, "MMOverlayViewBrowser");

            // The count is taken as a baseline because the test checks only its own change to it.
            int running = Accelerometer.Running;
            // A stop sent before any start must leave the count as it is, so the next start raises
            // it by exactly one.
            overlayBrowser.Notify("stopAccelerometer");
            overlayBrowser.Notify("shouldAccelerate");
            Assert.True(PhoneHost.WaitFor(() => Accelerometer.Running == running + 1));
            Accelerometer.Report(0.1, 0.2, 0.3);
            Assert.True(PhoneHost.WaitFor(() => overlayBrowser.ScriptCalls.Any(c => c[0] == "accelerometerCallback")));

            overlayBrowser.Notify("stopAccelerometer");
            Assert.True(PhoneHost.WaitFor(() => Accelerometer.Running == running));

            // A repeated shouldAccelerate must not start a second run, so the count stays at
            // baseline plus one.
            overlayBrowser.Notify("shouldAccelerate");
            overlayBrowser.Notify("shouldAccelerate");
            PhoneHost.WaitIdle();
            Assert.Equal(running + 1, Accelerometer.Running);
            // Closing the overlay with the back key must also stop the accelerometer.
            PhoneHost.PressBack();
            Assert.True(PhoneHost.WaitFor(() => Accelerometer.Running == running));
        }
    }
}
