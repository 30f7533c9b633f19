/*
 * Checks that fetching an interstitial caches its HTML without putting it into the ad's browser,
 * and that Display then injects it, raises DisplayStarted with the ad as sender, and leaves no ad
 * available. The handler is attached to the static TORDEVAN.MMAdEvents event and removed right
 * after Display, so the list only sees this test's display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Phone;
using SynoRen.WP7.SDK;
using Xunit;

namespace Tests
{
    public class SynoRenInterstitialTests : SdkApp
    {
        [Fact]
        public void FetchStoresTheHtmlThatDisplayShowsOnce()
        {
            MMInterstitialAd interstitial = PhoneHost.Invoke(() => new MMInterstitialAd());
            List<object> started = new List<object>();
            EventHandler<MMEventArgs> display = (sender, e) => { if (e.Type == MMEventType.DisplayStarted) lock (started) started.Add(sender); };
            TORDEVAN.MMAdEvents += display;
            // Display before any fetch fails with DisplayAdNotReady.
            Assert.Equal(MMErrorCode.DisplayAdNotReady, PhoneHost.Invoke(() => { MMException e; interstitial.Display(out e); return e.Code; }));

            bool fetched = false;
            PhoneHost.Invoke(() => interstitial.Fetch("interstitial", v => fetched = true));
            Assert.True(PhoneHost.WaitFor(() => fetched));
            Assert.Contains(Events, e => e.Type == MMEventType.FetchFinishedCaching);
            Assert.True(PhoneHost.Invoke(interstitial.IsAdAvailable));
            // After fetching, the content has not been injected yet and no display has started.
            Assert.DoesNotContain(Scripts(Browser(interstitial)), c => c[0] == "__SetMMAdDivContent__");
            Assert.Empty(started);

            Assert.True(PhoneHost.Invoke(() => interstitial.Display()));
            // Removed before the assertions, so a failure cannot leave the handler attached to the
            // static event.
            TORDEVAN.MMAdEvents -= display;
            Assert.Same(interstitial, Assert.Single(started));
            Assert.True(PhoneHost.WaitFor(() => Scripts(Browser(interstitial)).Any(c => c[0] == "__SetMMAdDivContent__" && c[1].Contains("Full screen offer"))));
            // One display uses up the fetched ad.
            Assert.False(PhoneHost.Invoke(interstitial.IsAdAvailable));
        }
    }
}
