/*
 * Fetches an HTML ad over HTTP, shows it in an embedded browser, and routes clicks in that ad to
 * an overlay popup, the phone's web browser, the marketplace or the media player. The constructor
 * reads device properties into the device id and user agent that go into the query string. When
 * the control loads, SetRefreshTimer decides whether a DispatcherTimer reloads the ad, and it
 * makes the first request. getAd starts an asynchronous GET; the callback reads the body off the
 * UI thread and uses the Dispatcher to raise success or failure events and pass the HTML to
 * DisplayAd. Scripts in the ad set the shared clickBehavior field through ScriptNotify, and the
 * next navigation of the ad browser reads it; the hosting page calls NavigatedFrom and
 * NavigatedTo, which toggle the refresh timer as overlays do.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Diagnostics;
using Microsoft.Devices;

namespace wellaLin
{
    public partial class MMAdView : UserControl
    {
        /// <summary>
        /// Written into the request's adtype parameter by its member name, e.g. "MMBannerAdTop".
        /// </summary>
        public enum MMAdType
        {
            MMBannerAdTop,
            MMBannerAdBottom,
            MMBannerAdRectangle,
            MMFullScreenAdLaunch,
            MMFullScreenAdTransition
        };

        /// <summary>
        /// Values of clickBehavior. MMAdViewBrowser_Navigating compares against these four, and
        /// ScriptNotify switches between them.
        /// </summary>
        static readonly int SHOULD_OVERLAY = 1;
        static readonly int EXTERNAL_BROWSER = 0;
        static readonly int CLICK_TO_MARKETPLACE = 4;
        static readonly int CLICK_TO_MOVIE = 5;

        public readonly bool OverlayOpen = true;
        string adHeight;

        // Ad Type
        MMAdType adType;
        string adWidth;
        string age;
        /// <summary>
        /// Sent as sdkapid on every request; it must be set through Apid before the control loads,
        /// because the first request goes out from the Loaded handler.
        /// </summary>
        string apid = "YOUR_APID";
        string auid;
        readonly string currentAdHtml;
        /// <summary>
        /// Shared between ScriptNotify, which sets it, and MMAdViewBrowser_Navigating, which reads
        /// it; DisplayAd resets it to SHOULD_OVERLAY for each new ad.
        /// </summary>
        int clickBehavior = SHOULD_OVERLAY;
        bool debugMode = true;
        string children;
        string education;
        string env;
        string ethnicity;
        string firmwareVersion;
        string gender;
        string hardwareVersion;
        string income;
        string keywords;
        string latitude;
        string longitude;
        string marital;
        string mmacid;
        string mxsdk;

        readonly bool newAdInstance;
        string orientation;
        string politics;
        StreamReader reader;
        /// <summary>
        /// Seconds between reloads. At 15 or more the timer runs, from 0 to 14 a single ad is
        /// requested, and below 0 no request is made when the control loads.
        /// </summary>
        int refreshTimer = 60;
        /// <summary>
        /// Set only by SetRefreshTimer; while false, AdministerRefreshTimer does nothing.
        /// </summary>
        bool refreshTimerEnabled;
        /// <summary>
        /// Tracks whether timerReloadAd is running, so AdministerRefreshTimer knows which way to
        /// flip it.
        /// </summary>
        bool refreshTimerOn;

        /// <summary>
        /// Overwritten by each getAd call; the callback reads its request from the async state
        /// rather than from this field.
        /// </summary>
        HttpWebRequest request;
        WebResponse response;
        Stream streamResult;

        readonly DispatcherTimer timerReloadAd = new DispatcherTimer();
        string userAgent;
        string zip;

        /// <summary>
        /// GetDeviceInfo runs here so auid, env and userAgent are filled before the Loaded handler
        /// builds the first request URL.
        /// </summary>
        public MMAdView()
        {
            Debug.WriteLine("MMAdView Initialized");
            InitializeComponent();
            newAdInstance = true;
            Loaded += new RoutedEventHandler(AppLoaded);
            Unloaded += new RoutedEventHandler(PageUnloaded);
            GetDeviceInfo();
        }

        public string Acid
        {
            get { return mmacid; }
            set { mmacid = value; }
        }

        public string AdHeight
        {
            get { return adHeight; }
            set { adHeight = value; }
        }

        public MMAdType AdType
        {
            get { return adType; }
            set { adType = value; }
        }

        public string AdWidth
        {
            get { return adWidth; }
            set { adWidth = value; }
        }

        public string Age
        {
            get { return age; }
            set { age = value; }
        }

        public string Apid
        {
            get { return apid; }
            set { apid = value; }
        }

        public string Children
        {
            get { return children; }
            set { children = value; }
        }

        public string Education
        {
            get { return education; }
            set { education = value; }
        }

        public string Ethnicity
        {
            get { return ethnicity; }
            set { ethnicity = value; }
        }

        public string Gender
        {
            get { return gender; }
            set { gender = value; }
        }

        public string Income
        {
            get { return income; }
            set { income = value; }
        }

        public string Keywords
        {
            get { return keywords; }
            set { keywords = value; }
        }

        public string Latitude
        {
            get { return latitude; }
            set { latitude = value; }
        }

        public string Longitude
        {
            get { return longitude; }
            set { longitude = value; }
        }

        public string Marital
        {
            get { return marital; }
            set { marital = value; }
        }

        public string Mxsdk
        {
            get { return mxsdk; }
            set { mxsdk = value; }
        }

        public string Orientation
        {
            get { return orientation; }
            set { orientation = value; }
        }

        public string Politics
        {
            get { return politics; }
            set { politics = value; }
        }

        public int RefreshTimer
        {
            get { return refreshTimer; }
            set { refreshTimer = value; }
        }

        public string Zip
        {
            get { return zip; }
            set { zip = value; }
        }

        /// <summary>
        /// Each of these events is raised with this control as sender and null event args.
        /// </summary>
        public event EventHandler<EventArgs> MMAdFailure;

        public event EventHandler<EventArgs> MMAdSuccess;

        public event EventHandler<EventArgs> MMBrowserOpened;

        public event EventHandler<EventArgs> MMMarketplaceOpened;

        public event EventHandler<EventArgs> MMOverlayClosed;

        public event EventHandler<EventArgs> MMOverlayOpened;

        public event EventHandler<EventArgs> MMVideoPlayerOpened;

        void AdFailureEvent()
        {
            if (MMAdFailure != null)
            {
                MMAdFailure(this, null);
            }
        }

        /// <summary>
        /// Toggles the timer on each call: an enabled but stopped timer starts, a running one
        /// stops. Callers rely on pairs, e.g. Overlay_Opened stops refreshing while an overlay is
        /// shown and Overlay_Closed resumes it; an unpaired call leaves the timer in the opposite
        /// state.
        /// </summary>
        protected void AdministerRefreshTimer()
        {
            if (refreshTimerEnabled)
            {
                if (refreshTimerOn == false)
                {
                    Debug.WriteLine("Northwind Ads: Refresh Timer turned on");
                    timerReloadAd.Start();
                    refreshTimerOn = true;
                }
                else
                {
                    if (timerReloadAd != null)
                    {
                        Debug.WriteLine("Northwind Ads: Refresh Timer turned off");
                        timerReloadAd.Stop();
                        refreshTimerOn = false;
                    }
                }
            }
        }

        void AdSuccessEvent()
        {
            if (MMAdSuccess != null)
            {
                MMAdSuccess(this, null);
            }
        }

        /// <summary>
        /// Writes only while debugMode is true, prefixed with the current date and time.
        /// </summary>
        void alert(string s)
        {
            if (debugMode)
            {
                var dt = DateTime.Now;
                Debug.WriteLine("[" + dt.ToShortDateString() + "_" + dt.ToLongTimeString() + "] " + s);
            }
        }

        /// <summary>
        /// SetRefreshTimer both configures reloading and makes the control's first ad request.
        /// </summary>
        void AppLoaded(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("Page Loaded");
            Debug.WriteLine("MMAdView Actual Height: " + ActualHeight);
            Debug.WriteLine("MMAdView Actual Width: " + ActualWidth);

            SetRefreshTimer(RefreshTimer);
        }

        void BrowserOpenedEvent()
        {
            if (MMBrowserOpened != null)
            {
                MMBrowserOpened(this, null);
            }
        }

        /// <summary>
        /// Requests an ad now without touching the refresh timer; with a negative RefreshTimer this
        /// is the only way an ad is requested.
        /// </summary>
        public void CallForAd()
        {
            getAd();
        }

        /// <summary>
        /// Runs on the UI thread via the Dispatcher. An empty response shows nothing and leaves
        /// clickBehavior and the current ad as they were.
        /// </summary>
        void DisplayAd(string adResponse)
        {
            if (adResponse.Length > 0)
            {
                // Overlay behavior is restored here so a click mode chosen by the previous ad's
                // script does not carry over to the new ad.
                clickBehavior = SHOULD_OVERLAY;
                // The ad fragment is placed in an XHTML Mobile page with a 480-wide viewport, zero
                // body margin and centered borderless images.
                var wrapper =
                    "<!DOCTYPE html PUBLIC \"-//WAPFORUM//DTD XHTML Mobile 1.0//EN\" \"http://www.wapforum.org/DTD/xhtml-mobile10.dtd\"><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><meta name=\"viewport\" content=\"width=480\" /><style type=\"text/css\">body{ margin:0; padding:0; } img{ border:none; display:block; margin:0px auto; } </style></head><body>";
                wrapper += adResponse + "</body></html>";

                try
                {
                    MMAdViewBrowser.NavigateToString(wrapper);
                }
                catch (InvalidOperationException ex)
                {
                    Debug.WriteLine("Exception: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Each optional value is appended only when non-null. Only auid, userAgent, Keywords and
        /// env are URL-encoded; the rest are inserted as given and must already be URL-safe.
        /// Example with apid "123" and only the ad type set:
        /// "...sdkapid=123&amp;mmisdk=...&amp;adtype=MMBannerAdTop&amp;cachebuster=&lt;ticks&gt;".
        /// </summary>
        string formAdCallUrl(string apid, string acid)
        {
            var adCallUrl = "http://ads.example/getAd.php5?sdkapid=" + apid + "&mmisdk=3.5.2-11.02.03.wsl&adtype=" + AdType;

            if (acid != null)
            {
                adCallUrl += "&acid=" + acid;
            }
            if (auid != null)
            {
                adCallUrl += "&auid=" + HttpUtility.UrlEncode(auid);
            }
            if (userAgent != null)
            {
                adCallUrl += "&ua=" + HttpUtility.UrlEncode(userAgent);
            }
            if (AdHeight != null)
            {
                adCallUrl += "&hsht=" + AdHeight;
            }
            if (AdWidth != null)
            {
                adCallUrl += "&hswd=" + AdWidth;
            }
            if (Age != null)
            {
                adCallUrl += "&age=" + Age;
            }
            if (Zip != null)
            {
                adCallUrl += "&zip=" + Zip;
            }
            if (Income != null)
            {
                adCallUrl += "&income=" + Income;
            }
            if (Gender != null)
            {
                adCallUrl += "&gender=" + Gender;
            }
            if (Keywords != null)
            {
                adCallUrl += "&kw=" + HttpUtility.UrlEncode(Keywords);
            }
            if (Latitude != null)
            {
                adCallUrl += "&lat=" + Latitude;
            }
            if (Longitude != null)
            {
                adCallUrl += "&long=" + Longitude;
            }
            if (Marital != null)
            {
                adCallUrl += "&marital=" + Marital;
            }
            if (Ethnicity != null)
            {
                adCallUrl += "&ethnicity=" + Ethnicity;
            }
            if (Orientation != null)
            {
                adCallUrl += "&orientation=" + Orientation;
            }
            if (Politics != null)
            {
                adCallUrl += "&politics=" + Politics;
            }
            if (Education != null)
            {
                adCallUrl += "&education=" + Education;
            }
            if (Children != null)
            {
                adCallUrl += "&children=" + Children;
            }
            if (firmwareVersion != null)
            {
                adCallUrl += "&fw=" + firmwareVersion;
            }
            if (hardwareVersion != null)
            {
                adCallUrl += "&hw=" + hardwareVersion;
            }
            if (env != null)
            {
                adCallUrl += "&env=" + HttpUtility.UrlEncode(env);
            }
            if (Mxsdk != null)
            {
                adCallUrl += "&mxsdk=" + Mxsdk;
            }
            // Current ticks make every URL distinct, so a cached response is not reused for a
            // refresh.
            adCallUrl += "&cachebuster=" + DateTime.Now.Ticks;
            return adCallUrl;
        }

        /// <summary>
        /// Returns as soon as the request starts. A failure while building the URI or starting the
        /// request is only logged; no failure event is raised for it.
        /// </summary>
        void getAd()
        {
            Debug.WriteLine("*********************** Northwind Ads: Calling For Northwind Ads Ad *****************************");
            try
            {
                var builder = new UriBuilder(formAdCallUrl(apid, mmacid));
                request = (HttpWebRequest) WebRequest.Create(builder.Uri);
                request.AllowAutoRedirect = true;
                Debug.WriteLine("Northwind Ads: Request URL: " + builder.Uri);
                request.Method = "GET";
                request.BeginGetResponse(getAdCallback, request);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Runs on a background thread, so the events and DisplayAd are queued to the UI thread
        /// through the Dispatcher.
        /// </summary>
        public void getAdCallback(IAsyncResult result)
        {
            try
            {
                response = ((HttpWebRequest) result.AsyncState).EndGetResponse(result);
                Debug.WriteLine("Northwind Ads: Content length: {0} -- Content Type: {1}", response.ContentLength,
                                response.ContentType);
                // The events are raised on the UI thread, where the app's handlers can touch its page.
                if (response.ContentLength == 0)
                {
                    Dispatcher.BeginInvoke(AdFailureEvent);
                }
                else
                {
                    Dispatcher.BeginInvoke(AdSuccessEvent);
                }
                streamResult = response.GetResponseStream();
                reader = new StreamReader(streamResult);
                // The body is read and passed to DisplayAd in every case; an empty one is ignored
                // there.
                string responseString = reader.ReadToEnd();
                response.Close();
                Dispatcher.BeginInvoke(() => DisplayAd(responseString));
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
                Dispatcher.BeginInvoke(AdFailureEvent);
            }
        }

        /// <summary>
        /// The device unique id becomes auid in Base64. If any property read throws, auid holds the
        /// exception message, and fields after the failing step stay null and are left out of the
        /// URL; e.g. if DeviceName fails, env and userAgent are never set.
        /// </summary>
        void GetDeviceInfo()
        {
            try
            {
                var deviceUniqueId = (byte[]) DeviceExtendedProperties.GetValue("DeviceUniqueId");
                auid = Convert.ToBase64String(deviceUniqueId);
                string manufacturer = DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();
                firmwareVersion = DeviceExtendedProperties.GetValue("DeviceFirmwareVersion").ToString();
                hardwareVersion = DeviceExtendedProperties.GetValue("DeviceHardwareVersion").ToString();
                string model = Microsoft.Devices.Environment.DeviceType.ToString();
                string name = DeviceExtendedProperties.GetValue("DeviceName").ToString();
                env = System.Environment.OSVersion.ToString();

                Debug.WriteLine("Name: " + name);
                Debug.WriteLine("AUID: " + auid);
                Debug.WriteLine("manufacturer: " + manufacturer);
                Debug.WriteLine("firmwareVersion: " + firmwareVersion);
                Debug.WriteLine("hardwareVersion: " + hardwareVersion);
                Debug.WriteLine("Model: " + model);
                Debug.WriteLine("Environment: " + env);

                // The user agent combines the OS version, manufacturer and device name;
                // ScriptNotify's getUAString command can replace it later.
                userAgent = "Mozilla/4.0 (compatible;" + env + " IEMobile/7.0; " + manufacturer + "; " + name +
                            ")WindowsPhone7SDK";
            }
            catch (Exception e)
            {
                auid = e.Message;
            }
        }

        void MarketplaceOpenedEvent()
        {
            if (MMMarketplaceOpened != null)
            {
                MMMarketplaceOpened(this, null);
            }
        }

        void MMAdViewBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            Debug.WriteLine("Northwind Ads: AdLoadCompleted");
        }

        /// <summary>
        /// Shows the ad browser once a navigation has finished.
        /// </summary>
        void MMAdViewBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            MMAdViewBrowser.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The app's root visual must be a PhoneApplicationFrame or the cast throws. If the frame's
        /// content is not a PhoneApplicationPage, nothing is cancelled and the ad browser navigates
        /// itself.
        /// </summary>
        void MMAdViewBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
            Debug.WriteLine("Northwind Ads: Navigation Event Occurred: " + e.Uri);
            var rootVisual = (PhoneApplicationFrame) Application.Current.RootVisual;
            var mainPage = rootVisual.Content as PhoneApplicationPage;
            if (mainPage != null)
            {
                if (e.Uri != null && e.Uri.IsAbsoluteUri && (e.Uri.AbsolutePath.EndsWith(".wmv") || e.Uri.AbsolutePath.EndsWith(".mp4")))
                {
                    Debug.WriteLine("Northwind Ads: Movie File, from the overlay");
                    if (e.Uri != null)
                    {
                        var mediaPlayerLauncher = new MediaPlayerLauncher();
                        mediaPlayerLauncher.Media = new Uri(e.Uri.ToString(), UriKind.Absolute);
                        VideoPlayerEvent();
                        mediaPlayerLauncher.Show();
                    }
                    e.Cancel = true;
                }
                else if (clickBehavior == SHOULD_OVERLAY)
                {
                    // Both popup handlers are attached before IsOpen is set, so Overlay_Opened
                    // runs and pauses the refresh timer for the overlay's lifetime.
                    var overlay = new MMOverlayView(mainPage);
                    overlay.OverlayPopup.Closed += Overlay_Closed;
                    overlay.OverlayPopup.Opened += Overlay_Opened;
                    overlay.OverlayPopup.IsOpen = true;
                    OverlayOpenedEvent();
                    overlay.MMOverlayViewBrowser.Source = e.Uri;
                    overlay.PageTurnLeftToRightAnimation.Begin();
                }
                else if (clickBehavior == CLICK_TO_MOVIE)
                {
                    var mediaPlayerLauncher = new MediaPlayerLauncher();
                    mediaPlayerLauncher.Media = new Uri(e.Uri.ToString(), UriKind.Absolute);
                    VideoPlayerEvent();
                    mediaPlayerLauncher.Show();
                }
                else if (clickBehavior == CLICK_TO_MARKETPLACE)
                {
                    var marketplaceDetailTask = new MarketplaceDetailTask();
                    // The whole clicked URI string is used as the marketplace content identifier.
                    marketplaceDetailTask.ContentIdentifier = e.Uri.ToString();
                    MarketplaceOpenedEvent();
                    marketplaceDetailTask.Show();
                }
                else
                {
                    var webBrowserTask = new WebBrowserTask();

                    webBrowserTask.URL = Uri.EscapeDataString(e.Uri.ToString());

                    BrowserOpenedEvent();
                    webBrowserTask.Show();
                }
                // Every branch cancels the navigation, so the ad page stays in the control while
                // the target opens elsewhere.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handles commands the ad's script sends as strings. The checks are separate ifs, so a
        /// value matching several prefixes runs each matching block in order.
        /// </summary>
        void MMAdViewBrowser_ScriptNotify(object sender, NotifyEventArgs e)
        {
            Debug.WriteLine("Northwind Ads: Script Notify: " + e.Value);
            if (e.Value != null)
            {
                string url;
                if (e.Value.StartsWith("shouldOverlay"))
                {
                    bool shouldOverlay;
                    // "shouldOverlay" is 13 characters; Remove(0, 14) also drops one separator.
                    // "shouldOverlay;false" gives "false" and selects the external browser, while
                    // "shouldOverlay;" or bare "shouldOverlay" keep the overlay.
                    if (e.Value.Length > 13)
                    {
                        shouldOverlay = e.Value.Remove(0, 14) == "true" || e.Value.Remove(0, 14) == "";
                    }
                    else
                    {
                        shouldOverlay = true;
                    }
                    if (shouldOverlay)
                    {
                        clickBehavior = SHOULD_OVERLAY;
                    }
                    else
                    {
                        clickBehavior = EXTERNAL_BROWSER;
                    }
                }
                if (e.Value.StartsWith("shouldClickToMarketplace;"))
                {
                    // 25 is the length of "shouldClickToMarketplace;". Only the mode changes here;
                    // the next clicked link goes to MarketplaceDetailTask.
                    url = e.Value.Remove(0, 25);
                    OverlayOpenedEvent();
                    clickBehavior = CLICK_TO_MARKETPLACE;
                }
                if (e.Value.StartsWith("shouldClickToMovie;"))
                {
                    url = e.Value.Remove(0, 19);
                    OverlayOpenedEvent();
                    clickBehavior = CLICK_TO_MOVIE;
                }


                // The two exclusions keep the longer shouldOpen... commands out of this block. The
                // Navigate call goes back through MMAdViewBrowser_Navigating with clickBehavior
                // just set to overlay, so the URL opens in an overlay popup unless it is a video.
                if (e.Value.StartsWith("shouldOpen") && !e.Value.StartsWith("shouldOpenMarketplace") && !e.Value.StartsWith("shouldOpenMovie"))
                {
                    alert("Northwind Ads: Interstitial");
                    clickBehavior = SHOULD_OVERLAY;
                    url = e.Value.Remove(0, 11);
                    OverlayOpenedEvent();
                    MMAdViewBrowser.Navigate(new Uri(url, UriKind.RelativeOrAbsolute));
                }
                if (e.Value.StartsWith("shouldOpenMarketplace"))
                {
                    // 22 covers "shouldOpenMarketplace" plus one separator; the remainder is
                    // opened with WebBrowserTask.
                    url = e.Value.Remove(0, 22);
                    var webBrowserTask = new WebBrowserTask();
                    webBrowserTask.URL = Uri.EscapeDataString(url);
                    webBrowserTask.Show();
                }
                if (e.Value.StartsWith("shouldOpenMovie"))
                {
                    // 16 covers "shouldOpenMovie" plus one separator; the remainder must be an
                    // absolute URI.
                    url = e.Value.Remove(0, 16);
                    if (url != null)
                    {
                        var mediaPlayerLauncher = new MediaPlayerLauncher();

                        mediaPlayerLauncher.Media = new Uri(url, UriKind.Absolute);
                        mediaPlayerLauncher.Show();
                    }
                }
                if (e.Value.StartsWith("getUAString"))
                {
                    // 12 covers "getUAString" plus one separator; the new value is used from the
                    // next request URL on.
                    userAgent = e.Value.Remove(0, 12);
                }
            }
        }

        /// <summary>
        /// Called by the hosting page when leaving it; it writes marker keys to the page state and
        /// toggles the refresh timer, stopping it if it is running.
        /// </summary>
        public void NavigatedFrom(PhoneApplicationPage page)
        {
            Debug.WriteLine("Saving State");
            page.State["Millennial"] = true;
            page.State["MillennialHTML"] = currentAdHtml;
            AdministerRefreshTimer();
        }

        /// <summary>
        /// Only logs whether saved state exists, then toggles the timer. If called before Loaded
        /// has run SetRefreshTimer, refreshing is not yet enabled and the toggle does nothing.
        /// </summary>
        public void NavigatedTo(PhoneApplicationPage page)
        {
            if (newAdInstance && page.State.ContainsKey("Millennial"))
            {
                Debug.WriteLine("Restoring state");
            }
            else
            {
                Debug.WriteLine("No state to restore");
            }
            AdministerRefreshTimer();
        }

        void Navigating(object sender, NavigatingCancelEventArgs e)
        {
        }

        /// <summary>
        /// Navigates the whole frame to an overlay page in the WP7SDK assembly, passing the URL as
        /// a query value without encoding.
        /// </summary>
        void Open_Overlay(string url)
        {
            var rootVisual = (PhoneApplicationFrame) Application.Current.RootVisual;
            rootVisual.Navigate(new Uri("/WP7SDK;component/MMOverlayPage.xaml?url=" + url, UriKind.Relative));
        }

        /// <summary>
        /// Resumes the refresh timer paused by Overlay_Opened, then notifies the app.
        /// </summary>
        void Overlay_Closed(object sender, EventArgs e)
        {
            Debug.WriteLine("Northwind Ads: Overlay closed");
            AdministerRefreshTimer();
            OverlayClosedEvent();
        }

        void Overlay_Opened(object sender, EventArgs e)
        {
            Debug.WriteLine("Northwind Ads: Overlay opened");
            AdministerRefreshTimer();
        }

        void OverlayClosedEvent()
        {
            if (MMOverlayClosed != null)
            {
                MMOverlayClosed(this, null);
            }
        }

        void OverlayOpenedEvent()
        {
            if (MMOverlayOpened != null)
            {
                MMOverlayOpened(this, null);
            }
        }

        /// <summary>
        /// Detaching both handlers means a later re-load of the control does not run
        /// SetRefreshTimer again, which would add another Tick handler and make another request.
        /// </summary>
        void PageUnloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= AppLoaded;
            Unloaded -= PageUnloaded;
        }

        /// <summary>
        /// Tick handler of timerReloadAd; each tick requests a fresh ad.
        /// </summary>
        void refreshAd(object sender, EventArgs e)
        {
            getAd();
        }

        /// <summary>
        /// Example: 60 gives a 60-second timer that starts now, plus an immediate request; 10 gives
        /// one request and no timer; -1 gives neither.
        /// </summary>
        void SetRefreshTimer(int timerInterval)
        {
            Debug.WriteLine("Refresh Timer Interval: " + timerInterval);

            if (timerInterval >= 15)
            {
                Debug.WriteLine("Northwind Ads: Refresh Timer Enabled");
                refreshTimerEnabled = true;
                timerReloadAd.Tick += refreshAd;

                // The interval reads RefreshTimer rather than the argument; AppLoaded passes the
                // same value.
                timerReloadAd.Interval = new TimeSpan(0, 0, 0, RefreshTimer, 0);
                AdministerRefreshTimer();
                getAd();
            }
            else if (timerInterval < 15 && timerInterval >= 0)
            {
                Debug.WriteLine("Northwind Ads: Refresh Timer Not Enabled");
                refreshTimerEnabled = false;
                getAd();
            }
            else if (timerInterval < 0)
            {
                Debug.WriteLine("Northwind Ads: Refresh Timer Not Enabled");
            }
            else
            {
                Debug.WriteLine("Northwind Ads: Refresh Timer Enabled");
                refreshTimerEnabled = true;
                timerReloadAd.Tick += refreshAd;

                timerReloadAd.Interval = new TimeSpan(0, 0, 0, 60, 0);
                AdministerRefreshTimer();
                getAd();
            }
        }

        void VideoPlayerEvent()
        {
            if (MMVideoPlayerOpened != null)
            {
                MMVideoPlayerOpened(this, null);
            }
        }
    }
}
