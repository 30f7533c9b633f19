/*
 * OverlayApp places a banner and, through Click, replays the ad script's setting notices and then
 * a shouldOpen notice, opening the SDK's overlay popup. It sets overlay and overlayBrowser once
 * that popup's browser reaches the landing page. SynoRenOverlayTests uses this to check how
 * transitions, the title and bottom bars, the back key, script notices, the accelerometer and
 * ad-network redirects change or close the overlay. Tests compare counters taken before an action
 * with their values afterwards, so effects left by earlier tests do not count.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Devices.Sensors;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SynoRen.WP7.SDK;
using Xunit;

namespace Tests
{
    /// <summary>An app whose banner shows an ad, clicked to open the SDK's overlay.</summary>
    public abstract class OverlayApp : SdkApp
    {
        /// <summary>
        /// The page that the click link ends on, both directly and through the redirect.
        /// </summary>
        protected static readonly Uri Landing = new Uri("http://ads.adserver.example/landing");
        protected readonly MMBannerAdView banner;
        /// <summary>
        /// Null until Click has run.
        /// </summary>
        protected Popup overlay;
        protected WebBrowser overlayBrowser;

        protected OverlayApp()
        {
            // Sets the SDK's log level to Internal before the banner is created.
            TORDEVAN.LogLevel = MMLogLevel.Internal;
            banner = Banner();
            // The banner must load its ad with GetAd giving null before any test can click it.
            Assert.Null(GetAd(banner, "banner"));
        }

        /// <summary>The ad's script sends its settings, then the user clicks the ad.</summary>
        protected void Click(params string[] settings)
        {
            WebBrowser browser = Browser(banner);
            foreach (string setting in settings)
                browser.Notify(setting);
            browser.Notify("shouldOpen:http://ads.adserver.example/click/landing");
            // Waits for both the popup and the SDK's own open flag.
            Assert.True(PhoneHost.WaitFor(() => OpenPopups().Any(p => p.Name == "OverlayPopup") && TORDEVAN.IsOverlayOpen));
            overlay = OpenPopups().Single(p => p.Name == "OverlayPopup");
            overlayBrowser = Named<WebBrowser>(overlay, "MMOverlayViewBrowser");
            Assert.True(PhoneHost.WaitFor(() => Landing.Equals(overlayBrowser.Source)));
        }
    }

    public class SynoRenOverlayTests : OverlayApp
    {
        /// <summary>
        /// Each transition begins one storyboard, written as target.property with its from and to
        /// values. "none" begins no storyboard.
        /// </summary>
        [Theory]
        [InlineData("bottomtotop", "OverlayPopup.VerticalOffset 800->0")]
        [InlineData("toptobottom", "OverlayPopup.VerticalOffset -800->0")]
        [InlineData("explode", "LayoutRoot.(UIElement.RenderTransform).(CompositeTransform.ScaleY) 0->1")]
        [InlineData("flip", "LayoutRoot.(UIElement.RenderTransform).(CompositeTransform.TranslateX) -480->0")]
        [InlineData("none", null)]
        public void ClickOpensTheOverlayWithTheAdsSettings(string transition, string animation)
        {
            // Only storyboards begun after this count are compared.
            int begun = Storyboard.Begun.Count;
            // Settings sent before the click decide how the overlay first looks. Here that means a
            // shown title, a hidden bottom bar and a disabled close button.
            Click("shouldShowTitlebar:true", "overlayTitle:Our offer", "shouldShowBottomBar:false", "shouldEnableBottomBar:false", "overlayTransition:" + transition + ";300");

            Assert.Equal(Visibility.Visible, Named<Canvas>(overlay, "titleBar").Visibility);
            Assert.Equal("Our offer", Named<TextBlock>(overlay, "titleTextBlock").Text);
            Assert.Equal(Visibility.Collapsed, Named<Canvas>(overlay, "bottomBar").Visibility);
            Assert.False(Named<Button>(overlay, "closeButton").IsEnabled);
            Assert.Equal(animation == null ? new string[0] : new[] { animation }, Storyboard.Begun.Skip(begun).ToArray());
            Assert.Contains(Events, e => e.Type == MMEventType.OverlayOpened);
        }

        [Fact]
        public void BackKeyWalksTheHistoryThenClosesRestoringTheAppBarAndRefresh()
        {
            // While the overlay is open, the page's app bar is hidden and the banner's 30-second
            // refresh does not fire. Closing the overlay restores both.
            ApplicationBar bar = new ApplicationBar();
            Page.ApplicationBar = bar;
            int refreshed = 0;
            PhoneHost.Invoke(() =>
            {
                banner.RefreshApid = "banner";
                banner.RefreshSuccessDelegate = v => refreshed++;
                banner.RefreshTimer = 30;
            });
            Click();
            Assert.False(bar.IsVisible);
            DispatcherTimer.Elapse(TimeSpan.FromSeconds(30));
            // The 300 ms wait must time out, meaning the elapsed timer refreshed nothing.
            Assert.False(PhoneHost.WaitFor(() => refreshed > 0, 300));

            // Adds a history entry, so the first back press returns to Landing with the overlay
            // still open and the second one closes it.
            overlayBrowser.Navigate(new Uri("http://advertiser.example/more"));
            PhoneHost.WaitIdle();
            PhoneHost.PressBack();
            Assert.True(PhoneHost.WaitFor(() => Landing.Equals(overlayBrowser.Source)));
            Assert.True(overlay.IsOpen);

            PhoneHost.PressBack();
            Assert.False(overlay.IsOpen);
            Assert.False(TORDEVAN.IsOverlayOpen);
            Assert.True(bar.IsVisible);
            Assert.Same(Page, PhoneHost.Frame.Content);
            Assert.Contains(Events, e => e.Type == MMEventType.OverlayClosed);
            DispatcherTimer.Elapse(TimeSpan.FromSeconds(30));
            Assert.True(PhoneHost.WaitFor(() => refreshed == 1));
        }

        [Fact]
        public void OverlayScriptNoticesChangeTheOverlay()
        {
            Click();
            int vibrations = VibrateController.Vibrations.Count;
            // A notice with no value shows the title bar.
            overlayBrowser.Notify("shouldShowTitlebar");
            overlayBrowser.Notify("overlayTitle:Hello");
            overlayBrowser.Notify("shouldShowBottomBar:false");
            // The asked 9000 ms vibration is cut to 5000 ms, as the check below shows.
            overlayBrowser.Notify("shouldVibrate:9000");
            // A non-numeric field leaves the swipe rectangle collapsed. The valid notice that
            // follows places it at left 10 and top 20 with width 30 and height 40.
            overlayBrowser.Notify("CreateSwipeRectangle:ad,10,20,x,40");
            PhoneHost.WaitIdle();
            Rectangle swipe = Named<Rectangle>(overlay, "SwipeRectangle");
            Assert.Equal(Visibility.Collapsed, swipe.Visibility);
            overlayBrowser.Notify("CreateSwipeRectangle:ad,10,20,30,40");
            PhoneHost.WaitIdle();

            Assert.Equal(Visibility.Visible, Named<Canvas>(overlay, "titleBar").Visibility);
            Assert.Equal("Hello", Named<TextBlock>(overlay, "titleTextBlock").Text);
            Assert.Equal(Visibility.Collapsed, Named<Canvas>(overlay, "bottomBar").Visibility);
            Assert.Equal(TimeSpan.FromMilliseconds(5000), VibrateController.Vibrations.Skip(vibrations).Single());
            Assert.Equal(Visibility.Visible, swipe.Visibility);
            Assert.Equal(new[] { 10.0, 20, 30, 40 }, PhoneHost.Invoke(() => new[] { Canvas.GetLeft(swipe), Canvas.GetTop(swipe), swipe.Width, swipe.Height }));
            // A swipe from (1,2) to (3,4) reaches the page through touchWrapper. It arrives as
            // touchstart at the start point, then touchmove and touchend at the end point.
            PhoneHost.Invoke(() => swipe.Swipe(new Point(1, 2), new Point(3, 4)));
            Assert.Equal(new[] { "type=touchstart&pageX=1&pageY=2", "type=touchmove&pageX=3&pageY=4", "type=touchend&pageX=3&pageY=4" },
                Scripts(overlayBrowser).Where(c => c[0] == "touchWrapper").Select(c => c[1]));

            // With the bottom bar disabled, clicking close leaves the overlay open. Only the
            // script's shouldCloseOverlay closes it.
            overlayBrowser.Notify("shouldEnableBottomBar:false");
            PhoneHost.WaitIdle();
            PhoneHost.Invoke(Named<Button>(overlay, "closeButton").PerformClick);
            Assert.True(overlay.IsOpen);
            overlayBrowser.Notify("shouldCloseOverlay");
            Assert.True(PhoneHost.WaitFor(() => !overlay.IsOpen));
        }

        [Fact]
        public void AcceleratingAdGetsReadingsAndShakes()
        {
            // Counts running accelerometers. The setting starts exactly one more, and closing the
            // overlay stops it again.
            int running = Accelerometer.Running;
            Click("shouldAccelerate");
            Assert.True(PhoneHost.WaitFor(() => Accelerometer.Running == running + 1));

            for (int reading = 0; reading < 5; reading++)
            {
                // The readings alternate 0, 2, 0, 2, 0 g on every axis, 220 ms apart. Each one is
                // forwarded as didAccelerate, and together they produce exactly one didShake.
                double g = reading % 2 * 2;
                Accelerometer.Report(g, g, g);
                Thread.Sleep(220);
            }

            PhoneHost.WaitIdle();
            string[][] scripts = Scripts(overlayBrowser);
            Assert.Equal(5, scripts.Count(c => c[0] == "didAccelerate"));
            Assert.Single(scripts, c => c[0] == "didShake");

            PhoneHost.PressBack();
            Assert.Equal(running, Accelerometer.Running);
        }

        [Fact]
        public void AdNetworkLinksInTheOverlayGoThroughTheRedirects()
        {
            Click();
            // Only requests made after this mark are counted.
            int mark = Server.Requests.Length;

            overlayBrowser.Navigate(new Uri("http://ads.example/click/landing"));

            // A link to the ad network goes once through the server's redirect. It ends on Landing
            // with the loading grid hidden.
            Assert.True(PhoneHost.WaitFor(() => Requests(mark, "/redirect/landing").Length == 1));
            Assert.True(PhoneHost.WaitFor(() => Landing.Equals(overlayBrowser.Source) && Named<Grid>(overlay, "MMOverlayLoading").Visibility == Visibility.Collapsed));
        }
    }
}
