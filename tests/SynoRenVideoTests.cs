/*
 * Tests video interstitials. Fetch downloads ad.json and its assets into SynoRenCache/<id> under
 * the storage folder and reports tracking to the server, and Display plays the video on its own
 * page with timed buttons. The constructor records a request mark, so Asked and Requests see only
 * this test's requests. Fetch and DisplayError run on the UI thread and turn the callbacks or out
 * parameter into a return value. Other tests cover failed playback, retries with purging, expiry,
 * missing or corrupt files, cache reset and precaching from the handshake.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using SynoRen.WP7.SDK;
using Xunit;

namespace Tests
{
    public class SynoRenVideoTests : SdkApp
    {
        /// <summary>
        /// Server request count when the test started.
        /// </summary>
        private int mark;

        public SynoRenVideoTests()
        {
            TORDEVAN.LogLevel = MMLogLevel.Internal;
            mark = Server.Requests.Length;
        }

        /// <summary>
        /// An empty file name gives the ad's directory itself.
        /// </summary>
        private static string Cached(string id, string file = "")
        {
            return Path.Combine(PhoneHost.StorageFolder, "SynoRenCache", id, file);
        }

        /// <summary>
        /// Waits for either callback. It returns null on success and the reported exception on
        /// failure.
        /// </summary>
        private MMException Fetch(MMInterstitialAd ad, string apid)
        {
            bool answered = false;
            MMException failure = null;
            PhoneHost.Invoke(() => ad.Fetch(apid, v => answered = true, (v, e) => { failure = e; answered = true; }));
            Assert.True(PhoneHost.WaitFor(() => answered), "no answer for " + apid);
            return failure;
        }

        private static MMErrorCode DisplayError(MMInterstitialAd ad)
        {
            // No exception maps to MMErrorCode.None.
            return PhoneHost.Invoke(() => { MMException e; ad.Display(out e); return e == null ? MMErrorCode.None : e.Code; });
        }

        private bool Asked(string path)
        {
            return PhoneHost.WaitFor(() => Requests(mark, path).Length > 0);
        }

        private static object Showing()
        {
            return PhoneHost.Invoke(() => PhoneHost.Frame.Content);
        }

        [Fact]
        public void FetchCachesTheVideoAdAndDisplayPlaysItWithItsButtonsAndTracking()
        {
            MMInterstitialAd ad = PhoneHost.Invoke(() => new MMInterstitialAd());
            Assert.Null(Fetch(ad, "video"));

            Assert.Equal(new[] { MMEventType.FetchStartedCaching, MMEventType.FetchFinishedCaching }, Events.Select(e => e.Type));
            // Sorted so the comparison does not depend on directory order.
            Assert.Equal(new[] { "ad.json", "button-1.png", "button-2.png", "video.mp4" }, Directory.GetFiles(Cached("video-1")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(Asked("/track/cached"));
            Assert.True(PhoneHost.Invoke(ad.IsAdAvailable));

            Assert.True(PhoneHost.Invoke(() => ad.Display()));
            Assert.True(PhoneHost.WaitFor(() => Showing() is PhoneApplicationPage && Showing() != Page));
            Assert.True(Asked("/track/start"));
            PhoneApplicationPage player = (PhoneApplicationPage)Showing();
            Image[] buttons = PhoneHost.Invoke(() => ((Canvas)player.FindName("ButtonCanvas")).Children.Cast<Image>().ToArray());
            Assert.Equal(2, buttons.Length);
            // The first button is placed at top 700.
            Assert.Equal(700, PhoneHost.Invoke(() => Canvas.GetTop(buttons[0])));

            // Around the half-way tracking, the first button hides and the second shows. Tapping
            // the second one opens the marketplace item and tracks button-2.
            Assert.True(Asked("/track/half"));
            Assert.True(PhoneHost.WaitFor(() => buttons[0].Visibility == Visibility.Collapsed && buttons[1].Visibility == Visibility.Visible));
            Assert.Same(player, Showing());
            PhoneHost.Invoke(buttons[1].Tap);
            Assert.Equal("0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9", Task<MarketplaceDetailTask>().ContentIdentifier);
            Assert.True(Asked("/track/button-2"));

            // Leaving the player returns to the app's page and tracks the end. The same ad cannot
            // be displayed again.
            PhoneHost.PressBack();
            Assert.Same(Page, Showing());
            Assert.True(Asked("/track/end"));
            Assert.Equal(MMErrorCode.DisplayAdAlreadyDisplayed, DisplayError(ad));
        }

        [Fact]
        public void VideoThatFailsToPlayIsReportedAndLeft()
        {
            MMInterstitialAd ad = PhoneHost.Invoke(() => new MMInterstitialAd());
            Assert.Null(Fetch(ad, "video"));
            // Replacing the video with text makes playback fail. The failure is tracked and the
            // player returns to the app's page.
            File.WriteAllText(Cached("video-1", "video.mp4"), "no video");

            Assert.True(PhoneHost.Invoke(() => ad.Display()));

            Assert.True(Asked("/track/error"));
            Assert.True(PhoneHost.WaitFor(() => Showing() == Page));
        }

        [Fact]
        public void UndeliverableVideoFailsTheFetchIsRetriedAndPurgedAfterThreeAttempts()
        {
            MMInterstitialAd ad = PhoneHost.Invoke(() => new MMInterstitialAd());
            // All three fetches fail, but the ad itself is requested only once while the video is
            // requested three times. After that, cachefailed is tracked and the fourth fetch asks
            // for a new ad, since the broken one has been purged.
            for (int attempt = 1; attempt <= 3; attempt++)
                Assert.Equal(MMErrorCode.InnerException, Fetch(ad, "brokenvideo").Code);

            Assert.Single(Requests(mark, "/getAd.php5"));
            Assert.Equal(3, Requests(mark, "/creative/missing.mp4").Length);
            Assert.True(Asked("/track/cachefailed"));
            Assert.Equal(3, Events.Count(e => e.Type == MMEventType.FetchFailure));

            Fetch(ad, "brokenvideo");
            Assert.Equal(2, Requests(mark, "/getAd.php5").Length);
        }

        [Fact]
        public void ExpiredAdsAreNeitherKeptNorShown()
        {
            MMInterstitialAd ad = PhoneHost.Invoke(() => new MMInterstitialAd());
            // An expired ad fails the fetch, and nothing is cached for it.
            Assert.Equal(MMErrorCode.RequestBadResponse, Fetch(ad, "expiredvideo").Code);
            Assert.False(Directory.Exists(Cached("video-expired")));

            Assert.Null(Fetch(ad, "video"));
            string json = Cached("video-1", "ad.json");
            // Replacing one value in the cached ad.json makes the ad count as expired. It is then
            // unavailable, cannot be displayed, and is deleted once a banner loads.
            File.WriteAllText(json, File.ReadAllText(json).Replace("4102444800000", "946684800000"));
            Assert.False(PhoneHost.Invoke(ad.IsAdAvailable));
            Assert.Equal(MMErrorCode.DisplayAdExpired, DisplayError(ad));

            Assert.Null(GetAd(Banner(), "banner"));
            Assert.False(Directory.Exists(Cached("video-1")));
        }

        [Fact]
        public void MissingFilesAndAResetCacheLeaveNothingToDisplay()
        {
            MMInterstitialAd ad = PhoneHost.Invoke(() => new MMInterstitialAd());
            Assert.Null(Fetch(ad, "video"));
            // A missing asset makes Display fail with DisplayAdNotFound.
            File.Delete(Cached("video-1", "button-1.png"));
            Assert.Equal(MMErrorCode.DisplayAdNotFound, DisplayError(ad));

            // With ad.json corrupted, a later fetch still succeeds. ResetCache then removes every
            // cached ad, leaving nothing to display.
            File.WriteAllText(Cached("video-1", "ad.json"), "{");
            Assert.Null(Fetch(ad, "video"));
            Assert.True(PhoneHost.Invoke(ad.IsAdAvailable));
            MMAdView.ResetCache();
            Assert.Empty(Directory.GetDirectories(Cached("")));
            Assert.Equal(MMErrorCode.DisplayAdNotReady, DisplayError(ad));
        }

        [Fact]
        public void HandshakeCachedVideosArePrecachedAndPlayFromAnMmvideoLink()
        {
            // The banner's handshake caches video-2 in the background with a single ad request.
            MMBannerAdView banner = Banner();
            Assert.Null(GetAd(banner, "precache"));

            Assert.True(PhoneHost.WaitFor(() => File.Exists(Cached("video-2", "video.mp4")) && File.Exists(Cached("video-2", "ad.json"))));
            Assert.Single(Requests(mark, "/getAd.php5"));

            // An mmvideo link in the banner plays the cached video. Playback tracks start-2,
            // starts a phone call task and then returns to the page, tracking end-2.
            Browser(banner).Notify("shouldOpen:mmvideo://video-2");
            Assert.True(Asked("/track/start-2"));
            Assert.Equal("5551234", Task<PhoneCallTask>().PhoneNumber);
            Assert.True(PhoneHost.WaitFor(() => Showing() == Page));
            Assert.True(Asked("/track/end-2"));
        }
    }
}
