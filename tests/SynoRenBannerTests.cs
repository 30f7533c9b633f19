/*
 * Tests of MMBannerAdView and the static TORDEVAN class against the ad server: what a getAd
 * request carries, how failures are coded, how the refresh timer runs, what the handshake saves
 * and how it changes later requests, where ad clicks lead, conversion reports, and notices from
 * the banner's script. Each test starts from the fresh SDK state the base class sets up, takes a
 * mark in the server's request log, then checks the requests, recorded events or saved settings
 * that follow.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using SynoRen.WP7.SDK;
using Xunit;

namespace Tests
{
    public class SynoRenBannerTests : SdkApp
    {
        /// <summary>
        /// Demographic and location are set before the view asks, so one request must carry them
        /// with the view's size and the device fields.
        /// </summary>
        [Fact]
        public void GetAdSendsOneRequestWithTheViewDeviceDemographicAndLocationAndShowsTheAd()
        {
            TORDEVAN.Demographic = new MMDemographic { Age = "30", Keywords = "cars" };
            TORDEVAN.Location = new GeoCoordinate(52.5, 13.25) { Altitude = 519.5 };
            MMBannerAdView banner = Banner();
            banner.Acid = "acid-1";
            int mark = Server.Requests.Length;

            // A phone set to a culture whose decimal separator is a comma.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // The culture is reset in finally, so a failed assertion cannot leave the comma
            // culture to the tests that follow.
            try
            {
                Assert.Null(GetAd(banner, "banner"));
            }
            finally
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
            }

            Dictionary<string, string> query = Query(Requests(mark, "/getAd.php5").Single());
            Assert.Equal("banner", query["sdkapid"]);
            // The view's type was never set, so the bottom banner type is sent.
            Assert.Equal("MMBannerAdBottom", query["adtype"]);
            Assert.Equal("acid-1", query["acid"]);
            Assert.Equal("60", query["hsht"]);
            Assert.Equal("480", query["hswd"]);
            Assert.Equal("StandInPhone", query["dm"]);
            Assert.StartsWith("mmh_", query["hdid"]);
            Assert.Equal("30", query["age"]);
            Assert.Equal("cars", query["kw"]);
            Assert.Equal("true", query["loc"]);
            // Under de-DE the numbers must still use a dot, such as "52.5" and not "52,5", so they
            // are not written with the thread's culture.
            Assert.Equal(new[] { "52.5", "13.25", "519.5" }, new[] { query["lat"], query["long"], query["alt"] });
            // The demographic sets no gender, so the key is left out, not sent empty.
            Assert.False(query.ContainsKey("gender"));
            // The ad reaches the page through a __SetMMAdDivContent__ script call whose markup
            // holds the click link.
            Assert.True(PhoneHost.WaitFor(() => Scripts(Browser(banner)).Any(c => c[0] == "__SetMMAdDivContent__" && c[1].Contains("click/landing"))));
            Assert.Contains(Events, e => e.Type == MMEventType.GetAdSuccess);
        }

        /// <summary>
        /// An unknown apid gives RequestNotFilled, an unusable answer gives RequestBadResponse, an
        /// unreachable proxy gives RequestNotFilled, a null apid gives InvalidParameter, and a
        /// second request right after a success on the same view gives RequestNotPermitted without
        /// reaching the server.
        /// </summary>
        [Fact]
        public void GetAdFailsWithoutFillOnBadContentOrNetworkWithoutApidAndWithin15Seconds()
        {
            Assert.Equal(MMErrorCode.RequestNotFilled, GetAd(Banner(), "unknown-apid").Code);
            Assert.Equal(MMErrorCode.RequestBadResponse, GetAd(Banner(), "plain").Code);
            Assert.Contains(Events, e => e.Type == MMEventType.GetAdFailure && e.Exception.Code == MMErrorCode.RequestNotFilled);

            // No server answers: the request still gets its answer.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Port 0 lets the system choose a free port; stopping the listener closes it, so
            // connecting there is refused, while LocalEndpoint still gives its address.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            WebRequest.DefaultWebProxy = new WebProxy("http://" + closed.LocalEndpoint);
            try
            {
                Assert.Equal(MMErrorCode.RequestNotFilled, GetAd(Banner(), "banner").Code);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }

            MMBannerAdView banner = Banner();
            MMException failure = null;
            int mark = Server.Requests.Length;
            PhoneHost.Invoke(() => banner.GetAd(null, null, (v, e) => failure = e));
            // This is checked without waiting, so the failure must be reported before GetAd
            // returns.
            Assert.Equal(MMErrorCode.InvalidParameter, failure.Code);

            Assert.Null(GetAd(banner, "banner"));
            Assert.Equal(MMErrorCode.RequestNotPermitted, GetAd(banner, "banner").Code);
            // Since the mark, only the first successful request reached the server: neither the
            // null apid nor the refused request sent one.
            Assert.Single(Requests(mark, "/getAd.php5"));
        }

        /// <summary>
        /// A timer of 5 is raised to the 15-second minimum, and each firing fetches RefreshApid,
        /// sending the interval as ar. Pausing blocks a firing, -1 turns refreshing off even after
        /// a resume, and a new value of 20 works again after pause and resume.
        /// </summary>
        [Fact]
        public void RefreshTimerKeepsItsMinimumAndRefreshesWithRefreshApidUnlessPaused()
        {
            TORDEVAN.LogLevel = MMLogLevel.Internal;
            MMBannerAdView banner = Banner();
            int refreshed = 0;
            PhoneHost.Invoke(() =>
            {
                banner.RefreshApid = "banner";
                banner.RefreshSuccessDelegate = v => refreshed++;
                banner.RefreshTimer = 5;
            });
            Assert.Equal(15, banner.RefreshTimer);
            PhoneHost.WaitIdle();
            int mark = Server.Requests.Length;

            // Elapse moves the dispatcher timers on by the given time, so the 15-second refresh
            // fires at once.
            DispatcherTimer.Elapse(TimeSpan.FromSeconds(15));
            Assert.True(PhoneHost.WaitFor(() => refreshed == 1));
            Dictionary<string, string> query = Query(Requests(mark, "/getAd.php5").Single());
            Assert.Equal("banner", query["sdkapid"]);
            Assert.Equal("15", query["ar"]);

            PhoneHost.Invoke(banner.PauseRefreshTimer);
            DispatcherTimer.Elapse(TimeSpan.FromSeconds(15));
            PhoneHost.Invoke(() => banner.RefreshTimer = -1);
            PhoneHost.Invoke(banner.ResumeRefreshTimer);
            DispatcherTimer.Elapse(TimeSpan.FromSeconds(15));
            PhoneHost.WaitIdle();
            // The paused firing and the firing after -1 sent nothing: there is still only the
            // first refresh request.
            Assert.Single(Requests(mark, "/getAd.php5"));

            PhoneHost.Invoke(() => banner.RefreshTimer = 20);
            PhoneHost.Invoke(banner.PauseRefreshTimer);
            PhoneHost.Invoke(banner.ResumeRefreshTimer);
            DispatcherTimer.Elapse(TimeSpan.FromSeconds(20));
            Assert.True(PhoneHost.WaitFor(() => refreshed == 2));
        }

        /// <summary>
        /// The first GetAd with an apid also fetches the handshake, which sends the apid and hdid.
        /// Its values are saved as settings, the refresh one as the string "30", and a banner built
        /// afterwards starts with that refresh of 30.
        /// </summary>
        [Fact]
        public void HandshakeIsFetchedOnceAnApidIsKnownAndItsAdRefreshOverridesNewBanners()
        {
            int mark = Server.Requests.Length;
            Assert.Null(GetAd(Banner(), "refresh30"));

            Assert.True(PhoneHost.WaitFor(() => Saved("handshake_adrefresh_MMBannerAdBottom", "30")));
            Dictionary<string, string> query = Query(Requests(mark, "/appConfigServlet").Single());
            Assert.Equal("refresh30", query["apid"]);
            Assert.StartsWith("mmh_", query["hdid"]);
            Assert.True(Saved("handshake_kill", false));
            Assert.Equal(30, Banner().RefreshTimer);
        }

        /// <summary>
        /// Once the handshake has saved kill as true, a later GetAd sends no request and gives no
        /// answer within 500 ms.
        /// </summary>
        [Fact]
        public void HandshakeKillStopsRequests()
        {
            TORDEVAN.LogLevel = MMLogLevel.Internal;
            MMBannerAdView banner = Banner();
            Assert.Null(GetAd(banner, "kill"));
            Assert.True(PhoneHost.WaitFor(() => Saved("handshake_kill", true)));
            int mark = Server.Requests.Length;

            bool answered = false;
            PhoneHost.Invoke(() => banner.GetAd("kill", v => answered = true, (v, e) => answered = true));

            Assert.False(PhoneHost.WaitFor(() => answered, 500));
            Assert.Empty(Requests(mark, "/getAd.php5"));
        }

        /// <summary>
        /// A handshake that saves hdid as false makes the next getAd send an auid and no hdid.
        /// </summary>
        [Fact]
        public void HandshakeWithoutHdidSendsTheAuid()
        {
            TORDEVAN.LogLevel = MMLogLevel.Internal;
            MMBannerAdView banner = Banner();
            Assert.Null(GetAd(banner, "auid"));
            Assert.True(PhoneHost.WaitFor(() => Saved("handshake_hdid", false)));
            int mark = Server.Requests.Length;

            Assert.Null(GetAd(banner, "auid"));

            Dictionary<string, string> query = Query(Requests(mark, "/getAd.php5").Single());
            Assert.Equal("0A1B2C3D4E5F60718293A4B5C6D7E8F901122334", query["auid"]);
            Assert.False(query.ContainsKey("hdid"));
        }

        [Theory]
        [InlineData("tel")]
        [InlineData("sms")]
        [InlineData("market")]
        [InlineData("landing")]
        public void ShouldOpenFollowsTheClickRedirects(string click)
        {
            MMBannerAdView banner = Banner();
            Assert.Null(GetAd(banner, "banner"));

            // Notify passes the text to the view as its page script would, here a shouldOpen: call
            // with the click link that the server redirects.
            Browser(banner).Notify("shouldOpen:http://ads.adserver.example/click/" + click);

            if (click == "tel")
                Assert.Equal("5551234", Task<PhoneCallTask>().PhoneNumber);
            else if (click == "sms")
                Assert.Equal("5554321", Task<SmsComposeTask>().To);
            else if (click == "market")
                Assert.Equal("0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9", Task<MarketplaceDetailTask>().ContentIdentifier);
            else
            {
                // The landing page opens in an overlay: one open popup, and TORDEVAN reports the
                // overlay as open.
                Assert.True(PhoneHost.WaitFor(() => OpenPopups().Length == 1 && TORDEVAN.IsOverlayOpen));
                WebBrowser overlayBrowser = Named<WebBrowser>(OpenPopups()[0], "MMOverlayViewBrowser");
                Assert.Equal(new Uri("http://ads.adserver.example/landing"), overlayBrowser.Source);
                Assert.Contains(Events, e => e.Type == MMEventType.OverlayOpened);
                // The landing case ends here, because it starts no phone task.
                return;
            }
            // Each remaining click must also raise TaskStarted with its own task type.
            MMEventTaskType task = click == "tel" ? MMEventTaskType.PhoneCall : click == "sms" ? MMEventTaskType.TxtMessage : MMEventTaskType.Market;
            Assert.True(PhoneHost.WaitFor(() => { lock (Events) return Events.Any(e => e.Type == MMEventType.TaskStarted && e.TaskType == task); }));
        }

        [Fact]
        public void TrackConversionReportsTheFirstLaunchOnce()
        {
            int mark = Server.Requests.Length;

            TORDEVAN.TrackConversion("goal-1");
            TORDEVAN.TrackConversion("goal-1");

            Assert.True(PhoneHost.WaitFor(() => Requests(mark, "/handleConversion").Length == 2));
            // The two reports may arrive in either order, so they are sorted by firstlaunch,
            // putting "1" before "0".
            Dictionary<string, string>[] reports = Requests(mark, "/handleConversion").Select(Query).OrderByDescending(q => q["firstlaunch"]).ToArray();
            // Only the first call after launch reports firstlaunch 1; the repeat reports 0.
            Assert.Equal(new[] { "1", "0" }, reports.Select(q => q["firstlaunch"]));
            Assert.All(reports, q => Assert.Equal("goal-1", q["goalId"]));
            Assert.StartsWith("mmh_", reports[0]["hdid"]);
        }

        /// <summary>
        /// Script notices: log raises JSEvent with the text as sender, userAgent sets the ua sent
        /// by later requests even from another view, vibrate:300 vibrates for 300 ms, and onerror
        /// collapses the banner's browser.
        /// </summary>
        [Fact]
        public void BannerScriptNoticesLogSetTheUserAgentVibrateAndHideABrokenAd()
        {
            TORDEVAN.LogLevel = MMLogLevel.Internal;
            MMBannerAdView banner = Banner();
            Assert.Null(GetAd(banner, "banner"));
            WebBrowser browser = Browser(banner);
            List<object> logged = new List<object>();
            EventHandler log = (sender, e) => logged.Add(sender);
            TORDEVAN.JSEvent += log;
            // The count so far is taken as a mark, because the vibration log is not cleared
            // between tests.
            int vibrations = VibrateController.Vibrations.Count;

            browser.Notify("log:script says hello");
            browser.Notify("userAgent:Stand-in browser");
            browser.Notify("vibrate:300");
            browser.Notify("onerror");
            // The notices are handled before the handler is removed, so the log notice still
            // reaches it.
            PhoneHost.WaitIdle();
            TORDEVAN.JSEvent -= log;

            // Only the log notice raised JSEvent, with its text after "log:" as the sender.
            Assert.Equal(new object[] { "script says hello" }, logged);
            Assert.Equal(Visibility.Collapsed, browser.Visibility);
            Assert.Equal(TimeSpan.FromMilliseconds(300), VibrateController.Vibrations.Skip(vibrations).Single());
            int mark = Server.Requests.Length;
            Assert.Null(GetAd(banner, "banner"));
            Assert.Equal("Stand-in browser", Query(Requests(mark, "/getAd.php5").Single())["ua"]);

            // Another view does not bring back the default user agent.
            mark = Server.Requests.Length;
            Assert.Null(GetAd(Banner(), "banner"));
            Assert.Equal("Stand-in browser", Query(Requests(mark, "/getAd.php5").Single())["ua"]);
        }
    }
}
