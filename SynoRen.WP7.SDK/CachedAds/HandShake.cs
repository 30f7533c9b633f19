/*
 * Keeps one shared copy of server-sent ad settings (the handshake), fetched over HTTP and kept in
 * IsolatedStorageSettings, and answers per-ad-type questions about video pacing, cached-ad age and
 * download locks. SharedHandShake creates or replaces the singleton, and Init loads saved
 * settings, sending a fresh request when none are stored or they are older than the callback
 * interval. RefreshHandShake sends an async GET, and RefreshHandShakeCallback parses the reply,
 * fills defaults, turns seconds into milliseconds and carries per-ad-type lastVideo and
 * downloading state across under lock(this). It then saves the result and arms a DispatcherTimer
 * that repeats the refresh. Per-ad-type state lives in AdTypeHandShake objects, which the
 * GALRAVIOShakeStruct indexer finds by reflection.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO.IsolatedStorage;
using System.Windows.Controls;
using System.Globalization;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using System.Windows;

namespace SynoRen.WP7.SDK.CachedAds
{
  [DataContract()]
  internal class HandShake
  {
    /// <summary>
    /// Appended straight after HANDSHAKE_URL in the request; while it is null RefreshHandShake logs
    /// and sends nothing.
    /// </summary>
    internal static string Apid { get; set; }

    /// <summary>
    /// Guards creation and replacement of sharedInstance; AdTypeHandShake reads sharedInstance
    /// directly, so SharedHandShake must have run before those checks.
    /// </summary>
    private static object sharedLock = new object();
    private static HandShake sharedInstance;

    /// <summary>
    /// Replaced as a whole after each parsed reply; the per-type wrappers lock on this instance so
    /// they never see a half-done swap.
    /// </summary>
    [DataMember(Name = "mmishake")]
    internal GALRAVIOShakeStruct GALRAVIOShake { get; set; }

    internal bool Kill { get { return GALRAVIOShake.Kill; } }
    /// <summary>
    /// Chooses whether RefreshHandShake sends the hdid or the auid value; SharedHandShake copies it
    /// onto a replacement instance.
    /// </summary>
    internal bool Hdid { get { return GALRAVIOShake.Hdid; } set { GALRAVIOShake.Hdid = value; } }
    /// <summary>
    /// Milliseconds from TORDEVAN.CurrentTimeMillis, stamped when a request is sent and again when
    /// a reply arrives; compared with HandShakeCallback to judge expiry.
    /// </summary>
    private long lastHandShake;
    internal string[] CachedVideos { get { return GALRAVIOShake.CachedVideos; } }
    /// <summary>
    /// Created, stopped and replaced only inside dispatcher callbacks; each tick starts one
    /// RefreshHandShake.
    /// </summary>
    private DispatcherTimer refreshTimer;

    /// <summary>
    /// Each wrapper below looks up the ad type's entry, delegates to it, and falls back to a fixed
    /// answer when the server sent no entry for that type.
    /// </summary>
    internal void DidReceiveVideoXHeader(string adType)
    {
      lock (this)
      {
        AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
        if (adTypeHandShake != null)
        {
          adTypeHandShake.DidReceiveVideoXHeader(adType);
        }
      }
    }

    /// <summary>
    /// With no entry there is no pacing rule, so a request is allowed.
    /// </summary>
    internal bool CanRequestVideo(string adType)
    {
      lock (this)
      {
        AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
        if (adTypeHandShake != null)
        {
          return adTypeHandShake.CanRequestVideo(adType);
        }

        return true;
      }
    }

    /// <summary>
    /// On success the entry also stamps and saves lastVideo, so watching counts toward the video
    /// interval.
    /// </summary>
    internal bool CanWatchVideoAd(string adType, CachedVideoAd videoAd)
    {
      lock (this)
      {
        AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
        if (adTypeHandShake != null)
        {
          return adTypeHandShake.CanWatchVideoAd(adType, videoAd);
        }

        return true;
      }
    }

    /// <summary>
    /// cachedTime must be in the same milliseconds as TORDEVAN.CurrentTimeMillis.
    /// </summary>
    internal bool CanDisplayCachedAd(string adType, long cachedTime)
    {
      lock (this)
      {
        AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
        if (adTypeHandShake != null)
        {
          return adTypeHandShake.CanDisplayCachedAd(cachedTime);
        }

        return true;
      }
    }

    internal void UpdateLastVideoViewedTime(string adType)
    {
      // The null check comes first because the indexer passes adType to Type.GetProperty, which
      // throws on null.
      if (adType != null)
      {
        lock (this)
        {
          AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
          if (adTypeHandShake != null)
          {
            adTypeHandShake.UpdateLastVideoViewedTime(adType);
          }
        }
      }
    }

    /// <summary>
    /// The downloading flag lives only in memory; it is carried over on refresh but never saved.
    /// </summary>
    internal bool IsAdTypeDownloading(string adType)
    {
      lock (this)
      {
        AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
        if (adTypeHandShake != null)
        {
          return adTypeHandShake.downloading;
        }

        return false;
      }
    }

    /// <summary>
    /// With no entry for the type this does nothing, and IsAdTypeDownloading keeps answering false.
    /// </summary>
    internal void LockAdTypeDownload(string adType)
    {
      lock (this)
      {
        AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
        if (adTypeHandShake != null)
        {
          adTypeHandShake.downloading = true;
        }
      }
    }

    internal void UnlockAdTypeDownload(string adType)
    {
      lock (this)
      {
        AdTypeHandShake adTypeHandShake = GALRAVIOShake[adType];
        if (adTypeHandShake != null)
        {
          adTypeHandShake.downloading = false;
        }
      }
    }

    /// <summary>
    /// The key is the enum name of the view's ad type, which must match a property name of
    /// AdTypesStruct.
    /// </summary>
    internal void OverrideAdRefresh(MMBannerAdView adView)
    {
      AdTypeHandShake adTypeHandShake = GALRAVIOShake[adView.AdType.ToString()];
      if (adTypeHandShake != null)
      {
        // A null value or "sdk" in any case leaves the view's own refresh timer alone; any other
        // text must parse as an integer or Int32.Parse throws FormatException.
        if (adTypeHandShake.RefreshInterval != null && !adTypeHandShake.RefreshInterval.Equals("sdk", StringComparison.OrdinalIgnoreCase))
        {
          adView.RefreshTimer = Int32.Parse(adTypeHandShake.RefreshInterval);
        }
      }
    }

    /// <summary>
    /// The first call makes the instance and forces Hdid true; later calls replace it once it is
    /// older than HandShakeCallback, e.g. 25 hours after the last handshake with the default
    /// 86400000 ms.
    /// </summary>
    internal static HandShake SharedHandShake()
    {
      lock (sharedLock)
      {
        if (sharedInstance == null)
        {
          sharedInstance = new HandShake();
          sharedInstance.Init();
          // Set after Init, so it governs later refreshes and saves rather than any request Init
          // has already started.
          sharedInstance.Hdid = true;
        }
        else if (TORDEVAN.CurrentTimeMillis() - sharedInstance.lastHandShake > sharedInstance.GALRAVIOShake.HandShakeCallback)
        {
          TORDEVAN.Debug.WriteLine("Handshake expired, requesting new handshake from the server.");
          // Read before replacement so the new instance keeps the same device-id choice.
          bool hdid = sharedInstance.Hdid;
          // The expired handshake's refresh timer stops, so it no longer refreshes and saves.
          HandShake expired = sharedInstance;
          // The lambda closes over the local expired, not the field, because the field is
          // reassigned on the next line before the dispatcher runs this.
          Deployment.Current.Dispatcher.BeginInvoke(() => { if (expired.refreshTimer != null) expired.refreshTimer.Stop(); });
          sharedInstance = new HandShake();
          // The new instance's Init reloads stored settings, and sends a request again only if
          // those are stale too.
          sharedInstance.Init();
          sharedInstance.Hdid = hdid;
        }

        return sharedInstance;
      }
    }

    /// <summary>
    /// The 24-hour default in milliseconds lets the freshness test below work when no stored
    /// callback exists.
    /// </summary>
    internal void Init()
    {
      GALRAVIOShake = new GALRAVIOShakeStruct();
      GALRAVIOShake.HandShakeCallback = 86400000L;

      // A load with no stored lastHandShake leaves it at 0, so the freshness test fails and a
      // request is sent.
      if (LoadHandShake() == true && (TORDEVAN.CurrentTimeMillis() - this.lastHandShake <= GALRAVIOShake.HandShakeCallback))
      {
        return;
      }
      else
      {
        RefreshHandShake();
      }
    }

    /// <summary>
    /// Builds the query string, then sends it without blocking; the reply is handled in
    /// RefreshHandShakeCallback.
    /// </summary>
    private void RefreshHandShake()
    {
      if (Apid == null)
      {
        TORDEVAN.Debug.WriteLine("Cannot request handshake, no apid has been used.");
        return;
      }

      // Stamped before sending, so an expiry check made while the reply is pending measures from
      // this attempt, and a failed attempt is not retried by SharedHandShake until a full interval
      // passes.
      this.lastHandShake = TORDEVAN.CurrentTimeMillis();

      try
      {
        StringBuilder urlParams = new StringBuilder();

        string deviceParameter;

        if (Hdid)
        {
          deviceParameter = TORDEVAN.GetHdid();
        }
        else
        {
          deviceParameter = TORDEVAN.GetAuid();
        }

        if (deviceParameter != null)
        {
          // The id's own prefix decides the parameter name, so an hdid-flavoured value that lacks
          // the prefix is sent as auid.
          if (deviceParameter.StartsWith("mmh_"))
          {
            urlParams.Append("&hdid=" + Uri.EscapeDataString(deviceParameter));
          }
          else
          {
            urlParams.Append("&auid=" + Uri.EscapeDataString(deviceParameter));

          }
        }

        urlParams.Append("&mmisdk=" + Uri.EscapeDataString(TORDEVAN.SDKVER));
        // Two-letter codes are uppercased, e.g. culture "en" and region "us" give
        // language=EN&country=US.
        urlParams.Append("&language=" + CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper() +
            "&country=" + RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpper());

        string cachedAdList = CachedAd.CachedAdList();

        if (cachedAdList != null && cachedAdList.Length > 0)
        {
          // The cached ad list is sent only when non-empty, escaped as one value.
          urlParams.AppendFormat("&vids={0}", Uri.EscapeDataString(cachedAdList));
        }

        // Ticks change on every call, so each URL is unique and no HTTP cache can answer with an
        // old reply.
        urlParams.Append("&cachebuster=" + DateTime.Now.Ticks.ToString());

        TORDEVAN.Verbose.WriteLine("Calling for a handshake: " + TORDEVAN.HANDSHAKE_URL + Apid + urlParams.ToString());

        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TORDEVAN.HANDSHAKE_URL + Apid + urlParams.ToString());
        request.Method = "GET";

        request.BeginGetResponse(new AsyncCallback(RefreshHandShakeCallback), request);
      }
      catch (Exception e)
      {
        // Errors while building the request are only logged; no reply comes, so this attempt arms
        // no refresh timer.
        TORDEVAN.Error.WriteLine("An error occurred refreshing the handshake", e);
      }
    }

    /// <summary>
    /// Runs on a background thread when the GET finishes; UI work is pushed to the dispatcher.
    /// </summary>
    public void RefreshHandShakeCallback(IAsyncResult result)
    {
      try
      {
        HttpWebRequest request = (HttpWebRequest)result.AsyncState;
        using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result))
        if (response.ContentLength > 0)
        {
          byte[] bytes = new byte[response.ContentLength];
          response.GetResponseStream().Read(bytes, 0, (int)response.ContentLength);

          // Parsed into a throwaway HandShake; only its GALRAVIOShake is kept.
          HandShake handShake = JSONHelper.Deserialize<HandShake>(Encoding.UTF8.GetString(bytes, 0, (int)response.ContentLength));

          if (handShake != null)
          {
            if (handShake.GALRAVIOShake.Errors != null)
            {
              foreach (HandShakeError error in handShake.GALRAVIOShake.Errors)
              {
                // "log" errors are only logged and "prompt" errors are shown to the user; any
                // other type is ignored.
                if (error.Type.Equals("log", StringComparison.OrdinalIgnoreCase))
                {
                  TORDEVAN.Error.WriteLine("Handshake error received", error);
                }
                else if (error.Type.Equals("prompt", StringComparison.OrdinalIgnoreCase))
                {
                  // Copied into a local so the dispatched lambda shows this iteration's message.
                  HandShakeError promptError = error;
                  Deployment.Current.Dispatcher.BeginInvoke(() => MessageBox.Show(promptError.Message, "Error", MessageBoxButton.OK));
                }
              }
            }

            // Zero means the server left the value out; defaults are in seconds: 3600 (1 hour),
            // 86400 (1 day), 259200 (3 days).
            if (handShake.GALRAVIOShake.DeferredViewTimeout == 0)
            {
              handShake.GALRAVIOShake.DeferredViewTimeout = 3600L;
            }

            if (handShake.GALRAVIOShake.HandShakeCallback == 0)
            {
              handShake.GALRAVIOShake.HandShakeCallback = 86400L;
            }

            if (handShake.GALRAVIOShake.CreativeCacheTimeout == 0)
            {
              handShake.GALRAVIOShake.CreativeCacheTimeout = 259200L;
            }

            // Converted once to milliseconds, e.g. 3600 becomes 3600000, matching
            // CurrentTimeMillis and the stored values.
            handShake.GALRAVIOShake.DeferredViewTimeout *= 1000;
            handShake.GALRAVIOShake.HandShakeCallback *= 1000;
            handShake.GALRAVIOShake.CreativeCacheTimeout *= 1000;

            //Save the last videos from the old handshake to the new one so we keep that timer correct;
            //under the lock, so a view recorded meanwhile is not lost
            lock (this)
            {
              foreach (string adType in TORDEVAN.GetAdTypeStrings())
              {
                // An ad type missing from the new reply loses its old entry, lastVideo and
                // downloading flag included, once the swap happens.
                AdTypeHandShake newAdHandShake = handShake.GALRAVIOShake[adType];
                AdTypeHandShake oldAdHandShake = GALRAVIOShake[adType];

                if (newAdHandShake != null)
                {
                  if (oldAdHandShake != null)
                  {
                    newAdHandShake.lastVideo = oldAdHandShake.lastVideo;
                    newAdHandShake.downloading = oldAdHandShake.downloading;
                  }

                  // Each per-type interval is scaled here, just once per reply, since Load later
                  // restores the scaled value.
                  newAdHandShake.VideoInterval *= 1000;
                }
              }

              GALRAVIOShake = handShake.GALRAVIOShake;
            }
          }

          // Stamped on reply as well, so the timer armed next waits about one full
          // HandShakeCallback.
          this.lastHandShake = TORDEVAN.CurrentTimeMillis();

          SaveHandShake();
          SetupRefreshTimer();

          if (CachedVideos != null && CachedVideos.Length > 0)
          {
            // Pre-caching starts only when the server listed videos to cache.
            new PreCacheWorker().PreCacheAds();
          }
        }
      }
      catch(Exception e)
      {
        // Network, parse and cast failures are logged only; the previous settings stay in place
        // and no new timer is armed.
        TORDEVAN.Error.WriteLine(e.Message);
      }
    }

    private void RefreshTimer_TimerEvent(object sender, EventArgs args)
    {
      // Stopped and cleared before refreshing so one tick gives one request; the reply's callback
      // arms the next timer.
      refreshTimer.Stop();
      refreshTimer = null;

      RefreshHandShake();
    }

    /// <summary>
    /// Runs on the dispatcher because DispatcherTimer belongs to the UI thread, and stops any
    /// earlier timer first so only one is live.
    /// </summary>
    private void SetupRefreshTimer()
    {
      Deployment.Current.Dispatcher.BeginInvoke(() => 
      {
        if (refreshTimer != null)
        {
          refreshTimer.Stop();
        }

        refreshTimer = new DispatcherTimer();
        // Waits the time left in the current interval, e.g. 86400000 − (now − lastHandShake 1000
        // ms ago) = 86399000 ms; the int cast holds up to about 24.8 days, and LoadHandShake arms
        // it only while time remains.
        refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)(GALRAVIOShake.HandShakeCallback - (TORDEVAN.CurrentTimeMillis() - lastHandShake)));
        refreshTimer.Tick += new EventHandler(RefreshTimer_TimerEvent);
        refreshTimer.Start();
      });
    }

    /// <summary>
    /// Type is matched against "log" and "prompt" in RefreshHandShakeCallback.
    /// </summary>
    [DataContract()]
    internal struct HandShakeError
    {
      [DataMember(Name = "message")]
      internal string Message { get; set; }

      [DataMember(Name = "type")]
      internal string Type { get; set; }
    }

    /// <summary>
    /// Stored and restored as a whole array with the other handshake settings.
    /// </summary>
    [DataContract()]
    internal struct SchemeStruct
    {
      [DataMember(Name = "scheme")]
      internal string Scheme { get; set; }

      [DataMember(Name = "schemeId")]
      internal string SchemeId { get; set; }
    }

    /// <summary>
    /// Property names double as the ad-type strings used by the indexer and, having no Name, as the
    /// JSON keys.
    /// </summary>
    [DataContract()]
    internal class AdTypesStruct
    {
      [DataMember()]
      public AdTypeHandShake MMBannerAdTop { get; set; }

      [DataMember()]
      public AdTypeHandShake MMBannerAdBottom { get; set; }

      [DataMember()]
      public AdTypeHandShake MMBannerAdRectangle { get; set; }

      [DataMember()]
      public AdTypeHandShake MMFullScreenAdLaunch { get; set; }

      [DataMember()]
      public AdTypeHandShake MMFullScreenAdTransition { get; set; }
    }

    [DataContract()]
    internal class GALRAVIOShakeStruct
    {
      [DataMember(Name = "errors")]
      internal HandShakeError[] Errors { get; set; }

      [DataMember(Name = "adtypes")]
      internal AdTypesStruct AdTypes { get; set; }

      /// <summary>
      /// Looks up an AdTypesStruct property by exact, case-sensitive name; an unknown name gives
      /// null on get and is ignored on set, and a set creates AdTypes when it is missing, as
      /// LoadHandShake relies on.
      /// </summary>
      internal AdTypeHandShake this[string adType]
      {
        get
        {
          if (AdTypes == null)
          {
            return null;
          }

          PropertyInfo property = AdTypes.GetType().GetProperty(adType);
          if (property == null)
          {
            return null;
          }

          return (AdTypeHandShake)property.GetValue(AdTypes, null);
        }
        set
        {
          if (AdTypes == null)
          {
            AdTypes = new AdTypesStruct();
          }

          PropertyInfo property = AdTypes.GetType().GetProperty(adType);
          if (property == null)
          {
            return;
          }

          property.SetValue(AdTypes, value, null);
        }
      }

      /// <summary>
      /// Seconds in the server reply; milliseconds after RefreshHandShakeCallback and in storage.
      /// </summary>
      [DataMember(Name = "deferredviewtimeout")]
      internal long DeferredViewTimeout { get; set; }

      [DataMember(Name = "kill")]
      internal bool Kill { get; set; }
      
      /// <summary>
      /// Same units rule as DeferredViewTimeout; Init's default is already in milliseconds.
      /// </summary>
      [DataMember(Name = "handshakecallback")]
      internal long HandShakeCallback { get; set; }

      /// <summary>
      /// Defaults to true, so a fresh struct asks for the hdid value.
      /// </summary>
      private bool _hdid = true;

      [DataMember(Name = "hdid")]
      internal bool Hdid 
      {
        get 
        {
          return _hdid;
        } 
        
        set 
        {
          _hdid = value;
        }
      }

      [DataMember(Name = "schemes")]
      internal SchemeStruct[] Schemes { get; set; }

      /// <summary>
      /// A non-empty list starts PreCacheWorker after a load or a reply.
      /// </summary>
      [DataMember(Name = "cachedVideos")]
      internal string[] CachedVideos { get; set; }

      [DataMember(Name = "creativeCacheTimeout")]
      internal long CreativeCacheTimeout { get; set; }
    }

    /// <summary>
    /// Per-ad-type pacing state; lastVideo and downloading are kept across refreshes by
    /// RefreshHandShakeCallback, the other two come from the server.
    /// </summary>
    [DataContract()]
    internal class AdTypeHandShake
    {
      //This is not sent down from the server
      internal long lastVideo;
      /// <summary>
      /// In-memory flag set and cleared by LockAdTypeDownload and UnlockAdTypeDownload; Save does
      /// not persist it.
      /// </summary>
      internal bool downloading;

      [DataMember(Name = "videointerval")]
      internal long VideoInterval { get; set; }

      /// <summary>
      /// Either "sdk" or integer text, as read by OverrideAdRefresh.
      /// </summary>
      [DataMember(Name = "adrefresh")]
      internal string RefreshInterval { get; set; }

      internal void DidReceiveVideoXHeader(string adType)
      {
        // Stamped and saved at once so the pacing survives an app restart.
        this.lastVideo = TORDEVAN.CurrentTimeMillis();
        Save(adType);
      }

      internal bool CanRequestVideo(string adType)
      {
        TORDEVAN.Debug.WriteLine("canRequestVideo() Current Time: " + TORDEVAN.CurrentTimeMillis() + " last video: " + (lastVideo / 1000) + " Diff: " +
            ((TORDEVAN.CurrentTimeMillis() - lastVideo) / 1000) + " Video interval: " + (VideoInterval / 1000));

        // Strictly greater: with VideoInterval 300000 ms and the last video 300000 ms ago the
        // answer is still false.
        return TORDEVAN.CurrentTimeMillis() - this.lastVideo > this.VideoInterval;
      }

      internal bool CanWatchVideoAd(string adType, CachedVideoAd videoAd)
      {
        // Uses the shared instance's timeout, not this entry's owner; e.g. a deferred view started
        // 2 hours ago against 3600000 ms gives false without stamping lastVideo.
        if (TORDEVAN.CurrentTimeMillis() - videoAd.DeferredViewStart >= HandShake.sharedInstance.GALRAVIOShake.DeferredViewTimeout)
        {
          return false;
        }

        this.lastVideo = TORDEVAN.CurrentTimeMillis();
        Save(adType);

        return true;
      }

      internal bool CanDisplayCachedAd(long cachedTime)
      {
        // E.g. an ad cached 30 minutes ago against the 3600000 ms default gives 1800000 < 3600000,
        // so true.
        return (TORDEVAN.CurrentTimeMillis() - cachedTime) < HandShake.sharedInstance.GALRAVIOShake.DeferredViewTimeout;
      }

      internal void UpdateLastVideoViewedTime(string adType)
      {
        this.lastVideo = TORDEVAN.CurrentTimeMillis();
        Save(adType);
      }

      internal void Save(string adType)
      {
        IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
        // Keys carry the ad-type string, so each type has its own set; VideoInterval is stored in
        // milliseconds.
        appSettings["handshake_lastvideo_" + adType] = this.lastVideo;
        appSettings["handshake_videointerval_" + adType] = this.VideoInterval;

        // A null RefreshInterval is not written, so any value saved earlier stays in storage.
        if (RefreshInterval != null)
        {
          appSettings["handshake_adrefresh_" + adType] = this.RefreshInterval;
        }
      }

      /// <summary>
      /// Restores lastVideo only, leaving the field as it is when no value was stored.
      /// </summary>
      internal void LoadLastVideo(string adType)
      {
        IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
        if (!appSettings.Contains("handshake_lastvideo_" + adType))
        {
          return;
        }

        this.lastVideo = (long)appSettings["handshake_lastvideo_" + adType];
      }

      /// <summary>
      /// Returns true when any of the three keys exists; the casts expect the long and string types
      /// Save writes and throw InvalidCastException on anything else.
      /// </summary>
      internal bool Load(string adType)
      {
        IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
        bool found = false;

        if (appSettings.Contains("handshake_lastvideo_" + adType))
        {
          this.lastVideo = (long)appSettings["handshake_lastvideo_" + adType];
          found = true;
        }

        if (appSettings.Contains("handshake_videointerval_" + adType))
        {
          this.VideoInterval = (long)appSettings["handshake_videointerval_" + adType];
          found = true;
        }

        if (appSettings.Contains("handshake_adrefresh_" + adType))
        {
          this.RefreshInterval = (string)appSettings["handshake_adrefresh_" + adType];
          found = true;
        }

        return found;
      }
    }

    /// <summary>
    /// Every key is optional and any hit counts as a load; missing keys keep Init's defaults.
    /// </summary>
    private bool LoadHandShake()
    {
      IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
      bool foundSettings = false;

      if (appSettings.Contains("handshake_deferredviewtimeout"))
      {
        GALRAVIOShake.DeferredViewTimeout = (long)appSettings["handshake_deferredviewtimeout"];
        foundSettings = true;
      }

      if (appSettings.Contains("handshake_kill"))
      {
        GALRAVIOShake.Kill = (bool)appSettings["handshake_kill"];
        foundSettings = true;
      }

      if (appSettings.Contains("handshake_callback"))
      {
        GALRAVIOShake.HandShakeCallback = (long)appSettings["handshake_callback"];
        foundSettings = true;
      }

      if (appSettings.Contains("handshake_hdid"))
      {
        GALRAVIOShake.Hdid = (bool)appSettings["handshake_hdid"];
        foundSettings = true;
      }

      if (appSettings.Contains("handshake_cachedvideos"))
      {
        GALRAVIOShake.CachedVideos = (string[])appSettings["handshake_cachedvideos"];
        foundSettings = true;
      }

      if (appSettings.Contains("handshake_schemes"))
      {
        GALRAVIOShake.Schemes = (SchemeStruct[])appSettings["handshake_schemes"];
        foundSettings = true;
      }

      foreach (string adType in TORDEVAN.GetAdTypeStrings())
      {
        AdTypeHandShake handshake = new AdTypeHandShake();

        if (handshake.Load(adType) == true)
        {
          foundSettings = true;

          // Only types with saved data get an entry, so the wrappers keep their fallbacks for the
          // rest.
          GALRAVIOShake[adType] = handshake;
        }
      }

      if (appSettings.Contains("handshake_lasthandshake"))
      {
        this.lastHandShake = (long)appSettings["handshake_lasthandshake"];
        foundSettings = true;
      }

      if (foundSettings == true)
      {
        TORDEVAN.Debug.WriteLine("Handshake successfully loaded from shared preferences.");

        // The timer is armed only while time remains in the interval; a stale load leaves the
        // refresh to Init.
        if (TORDEVAN.CurrentTimeMillis() - this.lastHandShake < GALRAVIOShake.HandShakeCallback)
        {
          SetupRefreshTimer();
        }

        if (CachedVideos != null && CachedVideos.Length > 0)
        {
          //Cache videos
          new PreCacheWorker().PreCacheAds();
        }
      }

      return foundSettings;
    }

    /// <summary>
    /// Writes the same keys LoadHandShake reads, with times already in milliseconds.
    /// </summary>
    private void SaveHandShake()
    {
      IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;

      appSettings["handshake_deferredviewtimeout"] = GALRAVIOShake.DeferredViewTimeout;
      appSettings["handshake_kill"] = GALRAVIOShake.Kill;
      appSettings["handshake_callback"] = GALRAVIOShake.HandShakeCallback;
      appSettings["handshake_hdid"] = GALRAVIOShake.Hdid;
      appSettings["handshake_cachedvideos"] = GALRAVIOShake.CachedVideos;
      appSettings["handshake_schemes"] = GALRAVIOShake.Schemes;

      foreach (string adType in TORDEVAN.GetAdTypeStrings())
      {
        // Types with no entry write nothing, so their earlier stored keys stay.
        AdTypeHandShake handshake = GALRAVIOShake[adType];

        if (handshake != null)
        {
          handshake.Save(adType);
        }
      }

      // Stored alongside handshake_callback so the next Init can judge whether the saved settings
      // are still fresh.
      appSettings["handshake_lasthandshake"] = this.lastHandShake;
    }
  }
}
