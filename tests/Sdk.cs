/*
 * Base for tests of the SynoRen SDK. The static constructor starts one ad server and routes every
 * WebRequest to it through the default proxy. Each instance clears selected private static fields
 * of the SDK by reflection, so every test begins like a fresh launch, and records each MMAdEvents
 * event until Dispose unsubscribes. The helpers read the server's requests after a mark, split
 * their queries, check saved settings, and turn the callback-based GetAd into a blocking call.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Controls;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using SynoRen.WP7.SDK;
using Xunit;

namespace Tests
{
    /// <summary>An app using the SynoRen SDK, freshly launched, against the stand-in ad server.</summary>
    public abstract class SdkApp : PhoneApp
    {
        /// <summary>
        /// One server for all tests in the process, so its request log only grows and tests read it
        /// from a mark.
        /// </summary>
        protected static readonly AdServer.AdServer Server;

        protected readonly List<MMEventArgs> Events = new List<MMEventArgs>();
        /// <summary>
        /// The same delegate is kept so Dispose can remove it; otherwise handlers from finished
        /// tests would keep filling their lists.
        /// </summary>
        private readonly EventHandler<MMEventArgs> record;

        static SdkApp()
        {
            Server = AdServer.AdServer.Start();
            // With this proxy the SDK's requests reach the server whatever host they name.
            WebRequest.DefaultWebProxy = new WebProxy(Server.Address);
        }

        protected SdkApp()
        {
            // A fresh launch of the app: the SDK's state of the last launch is gone.
            Assembly sdk = typeof(TORDEVAN).Assembly;
            Reset(sdk.GetType("SynoRen.WP7.SDK.CachedAds.HandShake"), "sharedInstance", "<Apid>k__BackingField");
            Reset(sdk.GetType("SynoRen.WP7.SDK.CachedAds.CachedAd"), "cachedAdSet", "cachedAdList", "cachedAdListLoaded");
            // Clearing the cached ids and the initialized flag makes the SDK work them out again,
            // as it would on a new launch.
            Reset(typeof(TORDEVAN), "getAuidOrHdidValue", "getMMdidValue", "initialized");
            TORDEVAN.LogLevel = default(MMLogLevel);
            TORDEVAN.Demographic = null;
            TORDEVAN.Location = null;
            // Subscribed only after the reset, so events from the SDK's former state are not
            // recorded.
            TORDEVAN.MMAdEvents += record = (sender, e) => { lock (Events) Events.Add(e); };
        }

        private static void Reset(Type type, params string[] fields)
        {
            foreach (string field in fields)
            {
                // GetField returns null for a name the type lacks, and the next line then throws,
                // failing construction of every test.
                FieldInfo info = type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic);
                // A value-type field gets its default from Activator.CreateInstance (false for a
                // bool, 0 for an int); a reference field gets null.
                info.SetValue(null, info.FieldType.IsValueType ? Activator.CreateInstance(info.FieldType) : null);
            }
        }

        protected MMBannerAdView Banner()
        {
            // These sizes are what the getAd query sends as hswd 480 and hsht 60.
            return Place(() => new MMBannerAdView { Width = 480, Height = 60 });
        }

        protected static WebBrowser Browser(MMAdView view)
        {
            return Named<WebBrowser>(view, "MMAdViewBrowser");
        }

        protected static string[][] Scripts(WebBrowser browser)
        {
            return PhoneHost.Invoke(() => { lock (browser.ScriptCalls) return browser.ScriptCalls.ToArray(); });
        }

        /// <summary>The ad server's requests since the mark whose path is the given one.</summary>
        protected static Uri[] Requests(int mark, string path)
        {
            return Server.Requests.Skip(mark).Where(u => u.AbsolutePath == path).ToArray();
        }

        protected static Dictionary<string, string> Query(Uri uri)
        {
            // Splitting each pair at its first '=' only keeps any later '=' in the value:
            // "?a=1&b=x%3Dy" gives a "1" and b "x=y". Every pair needs an '=', and a repeated key
            // throws in ToDictionary.
            return uri.Query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
        }

        protected static bool Saved(string key, object value)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // object.Equals compares the stored value with the expected one by value, so a stored
            // string "30" matches "30"; a missing key gives false.
            return settings.Contains(key) && Equals(settings[key], value);
        }

        /// <summary>Asks for an ad on the view and waits for its answer: null on success, else the failure.</summary>
        protected static MMException GetAd(MMBannerAdView view, string apid)
        {
            bool answered = false;
            MMException failure = null;
            // Either callback ends the wait, but only the failure callback sets the returned
            // exception.
            PhoneHost.Invoke(() => view.GetAd(apid, v => answered = true, (v, e) => { failure = e; answered = true; }));
            Assert.True(PhoneHost.WaitFor(() => answered), "no answer for " + apid);
            return failure;
        }

        public override void Dispose()
        {
            // Unsubscribes before the base checks run, so no later event reaches this test's list.
            TORDEVAN.MMAdEvents -= record;
            base.Dispose();
        }
    }
}
