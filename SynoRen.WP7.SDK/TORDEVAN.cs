using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using System.Net;
using SynoRen.WP7.SDK.CachedAds;
using Microsoft.Phone.Info;
using Environment = Microsoft.Devices.Environment;

namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// The SynoRen.WP7.SDK General Static Class.  
    /// </summary>
    public static class TORDEVAN
    {
        /// <summary>
        /// The current SynoRen.WP7.SDK version
        /// </summary>
        public const string SDKVER = "4.5.0-12.04.27.wsl";

        /// <summary>
        /// The default APID provided at registration
        /// </summary>
        public const string DEFAULT_APID = "YOUR_APID";

        /// <summary>
        /// Disables auto refresh and its minimum refresh value.
        /// </summary>
        public const int REFRESH_TIMER_OFF = -1;

        /// <summary>
        /// Valid auto refresh values are REFRESH_TIMER_OFF = -1 or greater than this value
        /// </summary>
        internal const int MIN_REFRESH = 15;

        /// <summary>
        /// The base URL used for serving ad content.
        /// </summary>
        internal const string AD_CALL_URL = "http://ads.adserver.example/getAd.php5?";

        /// <summary>
        /// The base URL used for conversion tracking
        /// </summary>
        internal const string CONVERSION_TRACKING_URL = "http://cvt.adserver.example/handleConversion?goalId=";

        /// <summary>
        /// The base URL used for handshake
        /// </summary>
        internal const string HANDSHAKE_URL = "http://ads.adserver.example/appConfigServlet?apid=";

        private static string getAuidValue;
        private static string getHdidValue;
        private static string getAuidOrHdidValue;
        private static string getMMdidValue;

        private static bool initialized = false;
        private static GeoCoordinate location;
        private static long locationTime;
        private static string device;
        private static string env;
        private static string firmwareVersion;
        private static string hardwareVersion;

        /// <summary>
        /// MMEvents fired during the SDK workflow.
        /// </summary>
        public static event EventHandler<MMEventArgs> MMAdEvents;

        /// <summary>
        ///  Event for Javascript (JS) errors that may have been reported
        /// </summary>
        public static event EventHandler JSEvent;

        /// <summary>
        /// A value used to determine the amount of detail reported in the system logs.
        /// </summary>
        public static MMLogLevel LogLevel
        {
            get;
            set;
        }

        /// <summary>
        /// The information being provided about the users demographics for SDK reporting purposes.
        /// </summary>
        public static MMDemographic Demographic
        {
            get;
            set;
        }

        /// <summary>
        /// The information being provided about the users location for SDK reporting purposes.
        /// </summary>
        public static GeoCoordinate Location
        {
            get
            {
                return location;
            }
            set
            {
                location = value;
                locationTime = CurrentTimeMillis();
            }
        }

        /// <summary>
        /// True if an overlay is being displayed above your application's content.
        /// </summary>
        public static bool IsOverlayOpen { get; private set; }

        /// <summary>
        /// Records the time in milliseconds that a location was retrieved from the platform
        /// </summary>
        internal static long LocationTime
        {
            get { return locationTime; }
        }

        /// <summary>
        /// User-Agent
        /// </summary>
        internal static string UserAgent
        {
            get;
            set;
        }

        #region WP7 Static Unique Identifier Methods

        /// <summary>
        /// Conversion Tracking: report an install from a campaign
        /// </summary>
        public static void TrackConversion(string goalId)
        {
            // A goal id never seen before reports firstlaunch=1; every later call reports 0,
            // because the flag is stored as false before the request is sent, whether or not the
            // send succeeds.
            bool firstLaunch = true;

            IsolatedStorageSettings isolatedStorage = IsolatedStorageSettings.ApplicationSettings;

            if (isolatedStorage.Contains("firstLaunch_" + goalId))
            {
                firstLaunch = (bool)isolatedStorage["firstLaunch_" + goalId];
            }

            // Written before the network call, so a failed or dropped report still counts as the
            // first launch having been reported for this goal id.
            isolatedStorage["firstLaunch_" + goalId] = false;

            StringBuilder ConversionUrl = new StringBuilder(CONVERSION_TRACKING_URL);
            ConversionUrl.Append(goalId);

            ConversionUrl.Append("&firstlaunch=");
            ConversionUrl.Append(firstLaunch ? "1" : "0");

            string auidOrHdid = GetAuidOrHdid();

            // A null id leaves both auid and hdid out of the URL; the report is still sent.
            if (auidOrHdid != null)
            {
                // The "mmh_" prefix is the only way an HDID is told apart from a raw AUID, so
                // GetHdid must keep producing it.
                if (auidOrHdid.StartsWith("mmh_"))
                {
                    ConversionUrl.Append("&hdid=" + Uri.EscapeDataString(auidOrHdid));
                }
                else
                {
                    ConversionUrl.Append("&auid=" + Uri.EscapeDataString(auidOrHdid));
                }
            }

            string strConversionUrl = ConversionUrl.ToString();

            Debug.WriteLine("Sending conversion tracker report: " + strConversionUrl);

            // Only exceptions thrown while creating or starting the request are caught here;
            // failures on the response side surface in ConversionTrackerCallback.
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(strConversionUrl);
                request.AllowAutoRedirect = true;
                request.BeginGetResponse(new AsyncCallback(ConversionTrackerCallback), request);
            }
            catch (Exception e)
            {
                Error.WriteLine(e.Message);
            }
        }

        private static void ConversionTrackerCallback(IAsyncResult result)
        {
            // Stays NotFound when EndGetResponse throws, so a network failure is logged with that
            // code rather than a real server status.
            HttpStatusCode statusCode = HttpStatusCode.NotFound;

            try
            {
                HttpWebRequest request = (HttpWebRequest)result.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
                statusCode = response.StatusCode;
                response.Close();
            }
            catch (Exception e)
            {
                Error.WriteLine(e.Message);
            }

            // Any status other than OK, including other 2xx codes, is logged as a failed report.
            if (statusCode == HttpStatusCode.OK)
            {
                Verbose.WriteLine("Conversion tracker reponse code OK.");
            }
            else
            {
                Error.WriteLine("Conversion tracker unable to complete report: {0}", statusCode);
            }
        }

        /// <summary>
        /// Getting Advertising ID
        /// </summary>
        /// <returns>HEX string value of DeviceUniqueID, named DeviceUniqueID, Which is used as AUID</returns>
        internal static string GetAuid()
        {
            // Cached for the life of the process; the device property is read at most once after a
            // successful call.
            if (getAuidValue != null)
            {
                return getAuidValue;
            }
            // Hex without separators, e.g. bytes {0x0A, 0xFF} become "0AFF".
            return getAuidValue = BitConverter.ToString((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId")).Replace("-", "");
        }

        internal static string GetHdid()
        {
            if (getHdidValue != null)
            {
                return getHdidValue;
            }

            string auid = GetAuid();

            // A null or empty AUID yields null and is not cached, so the next call tries again.
            if (auid == null || auid.Length == 0)
            {
                return null;
            }

            // Format is "mmh_" + 40 hex chars of SHA1 + "_" + 32 hex chars of MD5, 77 characters
            // in all, both hashed over the UTF-8 bytes of the AUID hex string.
            StringBuilder hdid = new StringBuilder("mmh_");

            // Create the SHA1 hash over the existing device id
            byte[] shaHash = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(auid));
            hdid.Append(BitConverter.ToString(shaHash).Replace("-", ""));
            hdid.Append("_");

            // Create the MD5 hash over the existing device id
            byte[] md5Hash = new MD5Managed().ComputeHash(Encoding.UTF8.GetBytes(auid));
            hdid.Append(BitConverter.ToString(md5Hash).Replace("-", ""));

            return getHdidValue = hdid.ToString();
        }

        /// <summary>
        /// Used to retrieve either AUID or HDID from handshake
        /// </summary>
        /// <returns></returns>
        internal static string GetAuidOrHdid()
        {
            // Read on every call so a change in the handshake flag switches which id is returned
            // without a restart.
            bool hdid = CachedAds.HandShake.SharedHandShake().Hdid;

            // Check to see if request changed
            if (getAuidOrHdidValue != null && ((hdid && getAuidOrHdidValue.StartsWith("mmh_")) || (!hdid && !getAuidOrHdidValue.StartsWith("mmh_"))))
            {
                return getAuidOrHdidValue;
            }
            else if (hdid)
            {
                // May return null if no AUID is available, in which case nothing is cached and
                // callers omit the id.
                return getAuidOrHdidValue = GetHdid();
            }
            else
            {
                return getAuidOrHdidValue = GetAuid();
            }
        }

        /// <summary>
        /// Gets the stored device ID (MMDID), falling back to the HDID value.
        /// </summary>
        /// <returns></returns>
        internal static string GetMMdid()
        {
            // The in-memory value wins over storage, so SetMMdid takes effect at once for later
            // calls.
            if (getMMdidValue != null)
            {
                return getMMdidValue;
            }
            IsolatedStorageSettings isolatedStorage = IsolatedStorageSettings.ApplicationSettings;

            if (isolatedStorage.Contains("mmdid"))
            {
                return getMMdidValue = (string)isolatedStorage["mmdid"];
            }
            // The HDID fallback is cached in memory but not written to storage; only SetMMdid
            // persists a value.
            return getMMdidValue = GetHdid();
        }

        /// <summary>
        /// Updates memory and storage together so GetMMdid returns the same value after a restart.
        /// </summary>
        internal static void SetMMdid(string newMMdid)
        {
            getMMdidValue = newMMdid;
            IsolatedStorageSettings isolatedStorage = IsolatedStorageSettings.ApplicationSettings;
            isolatedStorage["mmdid"] = newMMdid;
        }

        #endregion

        #region MM Events

        /// <summary>
        /// Summit an event to the API Client for the successful initiation of an Ad request.
        /// </summary>
        /// <param name="adView">The adView requesting the Ad.</param>
        /// <param name="request">The request made.</param>
        internal static void GetAdSuccessEvent(MMAdView adView, MMRequest request)
        {
            // The global event is raised before the per-request delegate, so app-wide listeners
            // always see the outcome first.
            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.GetAdSuccess));
            }

            if (request.SuccessDelegate != null)
            {
                request.SuccessDelegate(adView);
            }
        }

        /// <summary>
        /// Fires an event signifying the initiation of an Ad request failed.
        /// </summary>
        /// <param name="adView">The adView requesting the Ad.</param>
        /// <param name="request">The request made.</param>
        /// <param name="exception">Exception thrown at failure time.</param>
        internal static void GetAdFailureEvent(MMAdView adView, MMRequest request, MMException exception)
        {
            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.GetAdFailure, exception));
            }

            if (request.FailedDelegate != null)
            {
                request.FailedDelegate(adView, exception);
            }

        }

        internal static void OverlayOpenedEvent(MMAdView adView)
        {
            // Set before listeners run, so handlers already see the new overlay state.
            IsOverlayOpen = true;

            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.OverlayOpened));
            }
        }

        internal static void OverlayClosedEvent(MMAdView adView)
        {
            // Cleared before listeners run, so handlers already see the overlay as closed.
            IsOverlayOpen = false;

            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.OverlayClosed));
            }
        }

        internal static void TaskStartedEvent(MMAdView adView, MMEventTaskType type)
        {
            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(type));
            }
        }

        internal static void FetchStartedCachingEvent(MMAdView adView)
        {
            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.FetchStartedCaching));
            }
        }

        internal static void FetchFinishedCachingEvent(MMAdView adView, MMRequest request)
        {
            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.FetchFinishedCaching));
            }

            // A completed fetch reports through the same SuccessDelegate as a displayed ad.
            if (request.SuccessDelegate != null)
            {
                request.SuccessDelegate(adView);
            }
        }

        internal static void FetchFailureEvent(MMAdView adView, MMRequest request, MMException exception)
        {
            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.FetchFailure, exception));
            }

            if (request.FailedDelegate != null)
            {
                request.FailedDelegate(adView, exception);
            }
        }

        internal static void DisplayStartedEvent(MMAdView adView)
        {
            if (MMAdEvents != null)
            {
                MMAdEvents(adView, new MMEventArgs(MMEventType.DisplayStarted));
            }
        }

        internal static void RequestFailedEvent(MMAdView adView, MMRequest request, MMException exception)
        {
            // Fetch requests report failure as FetchFailure, all others as GetAdFailure; both
            // reach the request's FailedDelegate.
            if (request.Fetch)
            {
                FetchFailureEvent(adView, request, exception);
            }
            else
            {
                GetAdFailureEvent(adView, request, exception);
            }

        }

        /// <summary>
        /// Fires an event on Javascript error
        /// </summary>
        /// <param name="error"></param>
        internal static void JavascriptErrorEvent(string error)
        {
            if (JSEvent != null)
            {
                // The error text is passed as the sender, not inside the event args.
                JSEvent(error, EventArgs.Empty);
            }
        }

        #endregion

        #region MMRequest and URL Construction

        /// <summary>
        /// Initialize console and userAgent. Store userAgent.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized)
                return;

            // get Device Manufacturer
            string manufacturer = DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();
            // Get firmware version
            firmwareVersion = DeviceExtendedProperties.GetValue("DeviceFirmwareVersion").ToString();
            // Get hardware version
            hardwareVersion = DeviceExtendedProperties.GetValue("DeviceHardwareVersion").ToString();
            // Get Device Type
            device = DeviceExtendedProperties.GetValue("DeviceName").ToString();
            // Get Environment
            env = System.Environment.OSVersion.ToString();
            // Get the userAgent
            UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.0; Trident/3.1; IEMobile/7.0; " + manufacturer + "; " + device + ")";
            Verbose.WriteLine("Device: {0}", device);
            Verbose.WriteLine("Manufacturer: {0}", manufacturer);
            Verbose.WriteLine("Firmware Version: {0}", firmwareVersion);
            Verbose.WriteLine("Hardware Version: {0}", hardwareVersion);
            Verbose.WriteLine("Device Type: {0}", Environment.DeviceType.ToString());
            Verbose.WriteLine("Environment: {0}", env);
            Verbose.WriteLine("UserAgent: {0}", UserAgent);
            initialized = true;
        }

        /// <summary>
        /// Reconstruct a proper Ad Request in string form.
        /// </summary>
        /// <param name="apid">SDK Platform ID (APID) provided at AdView Creation.</param>
        /// <param name="adView">MMAdView object completing the Ad Request.</param>
        /// <returns>Formated Ad Request in the form of a string.</returns>
        internal static string GetAdRequestString(string apid, MMAdView adView)
        {
            // create a map of URI params; its keys are sorted below so we can consistently create request string
            Dictionary<string, string> map = new Dictionary<string, string>();

            // Demographic and view parameters are added first, so the device, id and location keys
            // set below overwrite any with the same name.
            if (Demographic != null)
            {
                Demographic.GetURLParams(map);
            }
            // Get the AdView's URL parameters
            adView.GetURLParams(map);

            // Set the UserAgent if needed
            if (UserAgent != null)
                map["ua"] = UserAgent;

            // Set the device, environment, and the version
            if (device != null)
                map["dm"] = device;
            if (env != null)
                map["dv"] = env;

            if (firmwareVersion != null)
                map["fw"] = firmwareVersion;
            if (hardwareVersion != null)
                map["hw"] = hardwareVersion;
            string auidOrHdid = GetAuidOrHdid();

            if (auidOrHdid != null)
            {
                if (auidOrHdid.StartsWith("mmh_"))
                {
                    map["hdid"] = auidOrHdid;
                }
                else
                {
                    map["auid"] = auidOrHdid;
                }
            }

            // Set the geolocation if provided
            if (Location != null && !Location.IsUnknown)
            {
                // Values use the invariant culture's number format: the decimal separator is a point.
                map["lat"] = Location.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                map["long"] = Location.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                map["ha"] = Location.HorizontalAccuracy.ToString(System.Globalization.CultureInfo.InvariantCulture);
                map["va"] = Location.VerticalAccuracy.ToString(System.Globalization.CultureInfo.InvariantCulture);
                map["spd"] = Location.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture);
                map["brg"] = Location.Course.ToString(System.Globalization.CultureInfo.InvariantCulture);
                map["alt"] = Location.Altitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Sent as the absolute millisecond count taken when Location was set, not as
                // elapsed time.
                map["tslr"] = LocationTime.ToString();
                map["loc"] = "true";
            }
            else
            {
                map["loc"] = "false";
            }

            map["density"] = "1.0";
            map["hpx"] = "800";
            map["wpx"] = "480";
            // Changes on every call so intermediate caches do not return an earlier ad.
            map["cachebuster"] = DateTime.Now.Ticks.ToString();
            map["language"] = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper();
            map["country"] = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpper();

            // The store is disposed even if reading the free space throws; the exception still
            // propagates.
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            try
            {
                map["space"] = store.AvailableFreeSpace.ToString();
            }
            finally
            {
                if (store != null)
                {
                    store.Dispose();
                }
            }

            // Looked up by reflection so the build still runs where DeviceStatus is absent; in
            // that case "plugged" is left out.
            Type deviceStatusType = Type.GetType("Microsoft.Phone.Info.DeviceStatus, Microsoft.Phone, Version=7.0.0.0, Culture=neutral, PublicKeyToken=24EEC0D8C86CDA1E");
            if (deviceStatusType != null)
            {
                // Any non-zero PowerSource value is reported as plugged.
                map["plugged"] = ((int)deviceStatusType.GetProperty("PowerSource").GetValue(null, null)) != 0 ? "true" : "false";
            }

            // Set SDK Version
            map["sdkapid"] = apid;
            map["mmisdk"] = TORDEVAN.SDKVER;
            map["adtype"] = adView.AdType.ToString("G");
            map["accelerometer"] = "true";

            // Keys are sorted with the default string comparison so the same inputs always give
            // the same URL.
            string[] keys = new string[map.Keys.Count];
            map.Keys.CopyTo(keys, 0);

            // create a sorted list of keys.
            Array.Sort(keys);
            StringBuilder bldr = new StringBuilder(TORDEVAN.AD_CALL_URL);

            foreach (string k in keys)
            {
                // Both keys and values are escaped; a null value in the map would make
                // EscapeDataString throw.
                bldr.AppendFormat("{0}={1}&", Uri.EscapeDataString(k), Uri.EscapeDataString(map[k]));
            }

            // backup and remove the unnecessary "&" at the end of the params.
            bldr.Remove(bldr.Length - 1, 1);

            return bldr.ToString();
        }

        /// <summary>
        /// Provide a string array of all the Ad types available in the SDK.
        /// </summary>
        /// <returns>A string array of existing Ad Types in the SDK.</returns>
        internal static string[] GetAdTypeStrings()
        {
            return new[] { MMAdView.AD_BANNER_TOP, MMAdView.AD_BANNER_BOTTOM, MMAdView.AD_BANNER_RECTANGLE, MMAdView.AD_FULLSCREEN_LAUNCH, MMAdView.AD_FULLSCREEN_TRANSITION };
        }

        /// <summary>
        /// Not guaranteed to be correct and should only be used for time difference approximations.
        /// </summary>
        /// <returns>The current local time in milliseconds since January 1, 0001</returns>
        internal static long CurrentTimeMillis()
        {
            // Local time, so values jump when the clock or time zone changes; 1 ms equals 10,000
            // ticks.
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        #endregion

        #region SDK Log Methods

        /// <summary>
        /// Helper class for verbose messages; these are not written out.
        /// </summary>
        internal static class Verbose
        {
            /// <summary>
            /// Discards the verbose message
            /// </summary>
            /// <param name="format">The string format to send</param>
            /// <param name="args">Arguments to send along with the WriteLine</param>
            internal static void WriteLine(string format, params object[] args)
            {
            }
        }

        /// <summary>
        /// Helper class to provide debug messages to the debug console.
        /// </summary>
        internal static class Debug
        {
            /// <summary>
            /// Emits an WriteLine to the Debug Output Viewer
            /// </summary>
            /// <param name="format">The string format to send</param>
            /// <param name="args">Arguments to send along with the WriteLine</param>
            internal static void WriteLine(string format, params object[] args)
            {
                System.Diagnostics.Debug.WriteLine(format, args);
            }

        }

        /// <summary>
        /// Helper class to write error messages to the debug console.
        /// </summary>
        internal static class Error
        {
            /// <summary>
            ///  Emits an WriteLine to the Debug Output Viewer
            /// </summary>
            /// <param name="format">The string format to send</param>
            /// <param name="args">Arguments to send along with the WriteLine</param>
            internal static void WriteLine(string format, params object[] args)
            {
                System.Diagnostics.Debug.WriteLine(format, args);
            }

            /// <summary>
            /// Emits an WriteLine to the Debug Output Viewer
            /// </summary>
            /// <param name="message">The error message</param>
            /// <param name="e">The Exception if thrown</param>
            /// <param name="args">Arguments to send along with the WriteLine</param>
            internal static void WriteLine(string message, Exception e, params object[] args)
            {
                // The formatted message is passed through Debug.WriteLine with args, so braces in
                // an exception message can break formatting.
                Debug.WriteLine(string.Format("Error: {0} Details: {1}", message, e != null ? e.Message : null), args);
            }
        }

        /// <summary>
        /// Helper class to write info messages to the debug console.
        /// </summary>
        internal static class Info
        {
            /// <summary>
            /// Emits an WriteLine to the Debug Output Viewer
            /// </summary>
            /// <param name="format">The string format to send</param>
            /// <param name="args">Arguments to send along with the WriteLine</param>
            internal static void WriteLine(string format, params object[] args)
            {
                System.Diagnostics.Debug.WriteLine(format, args);
            }
        }

        /// <summary>
        /// Helper class to write warning messages to the debug console.
        /// </summary>
        internal static class Warn
        {
            /// <summary>
            /// Emits an WriteLine to the Debug Output Viewer
            /// </summary>
            /// <param name="format">The string format to send</param>
            /// <param name="args">Arguments to send along with the WriteLine</param>

            internal static void WriteLine(string format, params object[] args)
            {
                System.Diagnostics.Debug.WriteLine(format, args);
            }
        }

        #endregion
    }
}
