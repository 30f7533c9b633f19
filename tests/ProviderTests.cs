/*
 * Each test drives an ad provider the way the app's rotator does. Rotate hooks the four provider
 * events into one ordered notice list, builds the banner with ProvideAd on the UI thread, adds it
 * to the page grid and waits for the UI thread to go idle. Each notice is tagged when it arrives
 * off the UI thread, so an exact sequence such as { "NewAd" } also checks the thread. The list and
 * the last AdError exception are shared by every provider a test rotates, so later checks read the
 * whole sequence or only its last entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYNOVIA.Phone.Ads.Provider;
using Microsoft.Phone;
using Microsoft.Phone.Info;
using SynoRen.WP7.SDK;
using Xunit;

namespace Tests
{
    /// <summary>The app's ad rotator driving one provider after another.</summary>
    public class ProviderTests : SdkApp
    {
        /// <summary>
        /// Notices from every provider rotated in one test, in arrival order; it is never cleared
        /// between rotations.
        /// </summary>
        private readonly List<string> notices = new List<string>();
        /// <summary>
        /// The exception of the latest AdError, overwritten by each new one.
        /// </summary>
        private Exception error;

        /// <summary>Subscribes to the provider, asks it for a banner and places it, as the rotator does.</summary>
        private T Rotate<T>(BaseAdProvider provider) where T : FrameworkElement
        {
            // The handlers are attached before ProvideAd runs, so an event raised while the banner
            // is built is still recorded.
            provider.NewAd += (s, e) => Notice("NewAd");
            provider.NoAd += (s, e) => Notice("NoAd");
            provider.AdEngaged += (s, e) => Notice("AdEngaged");
            provider.AdError += (s, e) => { error = e.Exception; Notice("AdError"); };
            // Place runs ProvideAd on the UI thread and adds the result to the grid; the cast
            // throws if the provider returns a different control type, which fails the test.
            T banner = (T)Place(provider.ProvideAd);
            // Lets queued UI work, such as a load callback, finish before the caller inspects the
            // banner or its notices.
            PhoneHost.WaitIdle();
            return banner;
        }

        /// <summary>
        /// The suffix makes a notice raised on a worker thread differ from the plain name the tests
        /// expect.
        /// </summary>
        private void Notice(string notice)
        {
            lock (notices)
                notices.Add(notice + (Deployment.Current.Dispatcher.CheckAccess() ? "" : " off the UI thread"));
        }

        private string[] Notices()
        {
            // Off the UI thread, waiting for idle first lets pending event dispatches be recorded
            // before the snapshot; on the UI thread the wait is skipped.
            if (!Deployment.Current.Dispatcher.CheckAccess())
                PhoneHost.WaitIdle();
            // The copy is a snapshot, so later notices do not change an array already handed to an
            // assertion.
            lock (notices)
                return notices.ToArray();
        }

        private void Tap(UIElement banner)
        {
            // The tap is raised on the UI thread, as a touch on the page would be.
            PhoneHost.Invoke(banner.Tap);
        }

        /// <summary>
        /// A Top ad type maps to MMBannerAdTop with a 60 refresh and a 480 by 60 size, and a
        /// provider without a type gets the bottom type. An unknown apid ends in NoAd, and Clean
        /// called before any answer leaves the request sent but unreported.
        /// </summary>
        [Fact]
        public void SynoRenGivesATopBannerThatReportsOnTheUIThreadUntilCleaned()
        {
            var provider = PhoneHost.Invoke(() => new CYNOVIA.Phone.Ads.SynoRen.SynoRenAdProvider { Apid = "banner", AdType = CYNOVIA.Phone.Ads.SynoRen.AdType.Top });
            MMBannerAdView banner = Rotate<MMBannerAdView>(provider);

            Assert.True(PhoneHost.WaitFor(() => Notices().Length == 1));
            Assert.Equal(new[] { "NewAd" }, Notices());
            Assert.Equal(MMAdType.MMBannerAdTop, banner.AdType);
            Assert.Equal(60, banner.RefreshTimer);
            Assert.Equal(480, banner.Width);
            Assert.Equal(60, banner.Height);
            // The banner background must match the theme's PhoneBackgroundBrush colour.
            Assert.Equal(((SolidColorBrush)Application.Current.Resources["PhoneBackgroundBrush"]).Color, banner.BackgroundColor);

            var unfilled = PhoneHost.Invoke(() => new CYNOVIA.Phone.Ads.SynoRen.SynoRenAdProvider { Apid = "unknown-apid" });
            Assert.Equal(MMAdType.MMBannerAdBottom, Rotate<MMBannerAdView>(unfilled).AdType);
            Assert.True(PhoneHost.WaitFor(() => Notices().Length == 2));
            Assert.Equal(new[] { "NewAd", "NoAd" }, Notices());

            var cleaned = PhoneHost.Invoke(() => new CYNOVIA.Phone.Ads.SynoRen.SynoRenAdProvider { Apid = "banner" });
            // Only requests after this count are examined, because the server's request log grows
            // across tests.
            int mark = Server.Requests.Length;
            // This provider is subscribed by hand instead of through Rotate, so that placing it
            // and calling Clean happen in one UI-thread call, before any answer can be dispatched.
            cleaned.NewAd += (s, e) => Notice("NewAd");
            cleaned.NoAd += (s, e) => Notice("NoAd");
            PhoneHost.Invoke(() =>
            {
                Layout.Children.Add(cleaned.ProvideAd());
                cleaned.Clean();
            });
            Assert.True(PhoneHost.WaitFor(() => Requests(mark, "/getAd.php5").Length == 1));
            // WaitFor returning false after 500 ms shows that no third notice arrived in that
            // time.
            Assert.False(PhoneHost.WaitFor(() => Notices().Length > 2, 500));
        }

        [Fact]
        public void InnerActiveDisplaysTheTestIdInTestModeWithTheCountryAsZipcode()
        {
            // In test mode the control gets "IA_Test" as its app id instead of App, and
            // CountryCode is passed as the zipcode parameter.
            var provider = new CYNOVIA.Phone.Ads.InnerActive.InnerActiveAdProvider { App = "app-1", IsTest = true, CountryCode = "DE" };
            Grid grid = Rotate<Grid>(provider);
            var ad = (InneractiveAdSDK.InneractiveAd)grid.Children.Single();
            Assert.Equal("IA_Test", ad.AppId);
            Assert.Equal("DE", ad.OptionalParams[InneractiveAdSDK.InneractiveAd.IaOptionalParams.Key_Zipcode]);

            // A provider without an App gives an empty grid and raises NoAd, which follows the
            // first rotation's NewAd.
            Grid empty = Rotate<Grid>(new CYNOVIA.Phone.Ads.InnerActive.InnerActiveAdProvider());
            Assert.Empty(empty.Children);
            Assert.Equal(new[] { "NewAd", "NoAd" }, Notices());
        }

        [Fact]
        public void AdDuplexReportsLoadClickAndLoadingErrorUntilCleaned()
        {
            var provider = new CYNOVIA.Phone.Ads.AdDuplex.AdDuplexAdProvider { App = "app-1" };
            var banner = Rotate<AdDuplex.AdControl>(provider);
            Tap(banner);
            provider.Clean();
            Tap(banner);
            // One AdEngaged for two taps shows that Clean detached the tap reporting.
            Assert.Equal(new[] { "NewAd", "AdEngaged" }, Notices());

            Rotate<AdDuplex.AdControl>(new CYNOVIA.Phone.Ads.AdDuplex.AdDuplexAdProvider());
            Assert.Equal("AdError", Notices().Last());
            // A provider without an App reports an AdError carrying this message instead of
            // throwing.
            Assert.Equal("No AdDuplex app id.", error.Message);
        }

        [Fact]
        public void AdMobRequiresAnAdUnit()
        {
            var provider = new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider();
            // Assert.Throws requires the exact type Exception; the message gains a second sentence
            // when IsTest is set.
            Assert.Equal("Please include a correct 'AdUnit'.", Assert.Throws<Exception>(() => provider.ProvideAd()).Message);
            provider.IsTest = true;
            Assert.Equal("Please include a correct 'AdUnit'. Also in TestMode.", Assert.Throws<Exception>(() => provider.ProvideAd()).Message);
        }

        [Fact]
        public void AdMobShowsTheBannerOnAnAdAndHidesItOnNoFill()
        {
            var provider = new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider { AdUnit = "unit-1", IsTest = true };
            // This provider is only built, never rotated, so it adds no notices; its banner starts
            // collapsed until an ad arrives.
            var banner = PhoneHost.Invoke(() => (Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd)provider.ProvideAd());
            Assert.Equal(Visibility.Collapsed, banner.Visibility);
            // In test mode the device's unique id, as Base64, is the banner's only test device id.
            Assert.Equal(Convert.ToBase64String((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId")), banner.TestDeviceIDs.Single());

            banner = Rotate<Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd>(new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider { AdUnit = "unit-1" });
            Assert.Equal(Visibility.Visible, banner.Visibility);
            Tap(banner);
            Assert.Equal(new[] { "NewAd", "AdEngaged", "AdEngaged" }, Notices());

            // The "nofill" unit leaves the banner collapsed and ends in NoAd.
            banner = Rotate<Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd>(new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider { AdUnit = "nofill" });
            Assert.Equal(Visibility.Collapsed, banner.Visibility);
            Assert.Equal("NoAd", Notices().Last());

            // An ad unit containing a space ends in an AdError whose exception carries
            // ErrorCode.InvalidRequest.
            var other = new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider { AdUnit = "unit 1" };
            Rotate<Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd>(other);
            Assert.Equal("AdError", Notices().Last());
            Assert.Equal(Google.AdMob.Ads.WindowsPhone7.ErrorCode.InvalidRequest, ((Google.AdMob.Ads.WindowsPhone7.AdException)error).ErrorCode);
        }

        [Fact]
        public void AdMobEngagementStopsAfterClean()
        {
            var provider = new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider { AdUnit = "unit-1" };
            var banner = Rotate<Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd>(provider);
            provider.Clean();
            Tap(banner);
            // After Clean, a tap adds no AdEngaged, so only the load's NewAd remains.
            Assert.Equal(new[] { "NewAd" }, Notices());
        }

        [Fact]
        public void MobFoxReportsEachEventOnceUntilCleaned()
        {
            var provider = new CYNOVIA.Phone.Ads.MobFox.MobFoxAdProvider { Publisher = "pub-1" };
            var banner = Rotate<MobFox.Ads.AdControl>(provider);
            Tap(banner);
            provider.Clean();
            Tap(banner);

            var unfilled = new CYNOVIA.Phone.Ads.MobFox.MobFoxAdProvider();
            Rotate<MobFox.Ads.AdControl>(unfilled);
            // One AdEngaged for two taps, then NoAd from the provider without a Publisher.
            Assert.Equal(new[] { "NewAd", "AdEngaged", "NoAd" }, Notices());
        }

        [Fact]
        public void PubCenterUsesTestIdsAndCollapsesOnErrors()
        {
            var provider = new CYNOVIA.Phone.Ads.PubCenter.PubCenterAdProvider { Application = "app", AdUnit = "unit", IsTest = true, CountryCode = " " };
            // In test mode the control gets "test_client" and "TextAd" as its ids, and a blank
            // CountryCode becomes a null CountryOrRegion.
            var banner = Rotate<Microsoft.Advertising.Mobile.UI.AdControl>(provider);
            Assert.Equal("test_client", banner.ApplicationId);
            Assert.Equal("TextAd", banner.AdUnitId);
            Assert.Null(banner.CountryOrRegion);
            Assert.Equal(Visibility.Visible, banner.Visibility);
            Tap(banner);
            Assert.Equal(new[] { "NewAd", "AdEngaged" }, Notices());
            // The test ids are set only on the control; the provider's own AdUnit keeps its value.
            Assert.Equal("unit", provider.AdUnit);

            banner = Rotate<Microsoft.Advertising.Mobile.UI.AdControl>(new CYNOVIA.Phone.Ads.PubCenter.PubCenterAdProvider { Application = "app", AdUnit = "nofill", CountryCode = "DE" });
            Assert.Equal(Visibility.Collapsed, banner.Visibility);
            Assert.Equal("DE", banner.CountryOrRegion);
            Assert.Equal("NoAd", Notices().Last());

            // An application id containing a space gives an AdError with this message and a
            // collapsed banner.
            banner = Rotate<Microsoft.Advertising.Mobile.UI.AdControl>(new CYNOVIA.Phone.Ads.PubCenter.PubCenterAdProvider { Application = "my app", AdUnit = "unit" });
            Assert.Equal(Visibility.Collapsed, banner.Visibility);
            Assert.Equal("AdError", Notices().Last());
            Assert.Equal("Invalid application or ad unit id.", error.Message);
        }
    }
}
