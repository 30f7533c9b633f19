/*
 * Shows HTML ads inside an embedded web browser control and decides, for each request, whether to
 * show a cached video ad, keep fetched markup for later, make a new network request, or resume an
 * interrupted download. When the control loads, the browser receives a fixed seed page. Its script
 * functions inject ad markup, run the ad's scripts in order and report back through script
 * notifications, which the ScriptNotify handler turns into per-ad overlay settings. A request that
 * arrives before the seed page has loaded is parked in deferredRequest and replayed from
 * LoadCompleted. Ad requests go through one redirect worker that ends in GetAdCallback, and clicks
 * go through a second worker that ends in ClickAdCallback. State about the last cached ad lives in
 * isolated storage settings that every instance shares.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using System.Threading;
using SynoRen.WP7.SDK.CachedAds;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using Microsoft.Devices;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using System.Security.Cryptography;

namespace SynoRen.WP7.SDK
{
  public abstract partial class MMAdView : UserControl
  {
    /// <summary>
    /// Each constant is built with nameof, so its value is the enum member's identifier, for
    /// example "MMBannerAdTop".
    /// </summary>
    internal const string AD_BANNER_TOP = nameof(MMAdType.MMBannerAdTop);
    internal const string AD_BANNER_BOTTOM = nameof(MMAdType.MMBannerAdBottom);
    internal const string AD_BANNER_RECTANGLE = nameof(MMAdType.MMBannerAdRectangle);
    internal const string AD_FULLSCREEN_LAUNCH = nameof(MMAdType.MMFullScreenAdLaunch);
    internal const string AD_FULLSCREEN_TRANSITION = nameof(MMAdType.MMFullScreenAdTransition);
    private MMAdType adType;
    private object userInfo;
    private string acid;
    private string mxsdk;
    /// <summary>
    /// Holds the last markup that was injected, so LoadCompleted can inject it again if the browser
    /// reloads the seed page after an ad was shown.
    /// </summary>
    private string html = null;
    /// <summary>
    /// True only when html came from a new request or from a fetched ad. A shouldOpen notification
    /// triggers a click only while this is true, so replaying old markup never opens its landing
    /// page by itself.
    /// </summary>
    private bool freshHtml = false;
    /// <summary>
    /// Set to the href of the first link in the injected content, as returned by
    /// __SetMMAdDivContent__. It is null when the content has no links, and HandleClick then
    /// ignores taps.
    /// </summary>
    private string nextUrl;
    /// <summary>
    /// The tile schedule and its running flag are static, so all views share one schedule. StopTile
    /// acts only when the flag says the schedule was started.
    /// </summary>
    internal static ShellTileSchedule tileSchedule = new ShellTileSchedule();
    internal static bool tileScheduleRunning = false;
    internal static string MacId { get; set; }
    /// <summary>
    /// default(AdSettings) leaves every field false, null or zero until DisplayAd calls Reset.
    /// Notifications then change this field in place, because it is a struct held directly in the
    /// field.
    /// </summary>
    private AdSettings adSettings = default(AdSettings);
    /// <summary>
    /// Read from the theme resources when the control is constructed, and pushed into the page as a
    /// CSS rgb() value on every LoadCompleted.
    /// </summary>
    protected Color backgroundColor = ((SolidColorBrush)Application.Current.Resources["PhoneBackgroundBrush"]).Color;
    /// <summary>
    /// Becomes true after the seed page finishes its first load. Until then, requests are parked
    /// instead of run, because the injection script does not exist yet.
    /// </summary>
    private bool webBrowserReady = false;
    /// <summary>
    /// Only one parked request is kept, so a second request made before the browser is ready
    /// replaces the first.
    /// </summary>
    private MMRequest deferredRequest = null;
    private NavigateRedirectsWorker navigateRedirectsWorkerClick;
    /// <summary>
    /// Time in milliseconds of the last allowed request. It starts at zero, so the first check
    /// compares against the whole clock value.
    /// </summary>
    private long lastAdRequest = 0;
    /// <summary>
    /// The seed page has one empty __MMAdDiv__ container and a helper script that talks to the host
    /// only through window.external.notify. Script tags set through innerHTML do not run by
    /// themselves. So __SetMMAdDivContent__ counts the src scripts, loads each one by appending it
    /// to head, and runs the inline scripts with new Function only when the counter reaches zero.
    /// After that it runs the onload handler captured by the attachEvent override. Because the
    /// return sits in finally, the caller gets the first link's href even when the injection
    /// throws.
    /// </summary>
    private const string SEED_HTML = @"<!DOCTYPE html PUBLIC ""-//WAPFORUM//DTD XHTML Mobile 1.0//EN"" ""http://www.wapforum.org/DTD/xhtml-mobile10.dtd"">
              <html xmlns=""http://www.w3.org/1999/xhtml"">
                <head>
                <meta name='viewport' content='width=480' />
                <style type='text/css'>
                    body{ margin:0; padding:0; } img{ border:none; display:block; margin:0px auto; }
                </style>
                <script id='__MMAdScript__' type='text/javascript'>

                    window.onerror = function(msg, url, line) { window.external.notify('log;msg: ' + msg); window.external.notify('log;url: ' + url); window.external.notify('log;line: ' + line); return true; }
                    
                    console = { 'log': function(msg) { window.external.notify('log;' + msg); }};

                    function _fetchUserAgent() { window.external.notify('userAgent:' + navigator.userAgent); }

                    function _setBackgroundColor(color) { document.body.style.background = color; }

                    var __onload__;
                    window.attachEvent = function(evt, fun) {
                        if(evt.toLowerCase() === 'onload')
                        {
                            __onload__ = fun;
                            window.external.notify('attachEvent');
                        }
                    }

                    if (!Array.indexOf) {
                        Array.prototype.indexOf = function (obj, start) {
                            for (var i = (start || 0); i < this.length; i++) {
                                if (this[i] == obj) {
                                    return i;
                                }
                            }
                            return -1;
                        }
                    }

                    function __ImagesNotLoaded__() {
                        var x = 0;
                        for(var i = 0; i < document.images.length; ++i) {
						    if(!document.images[i].complete)
                                ++x;
                        }
                        return x;
                    }

                    var __externalScripts__;
	                function __LoadedExternalScripts__() {
		                --__externalScripts__;
                        window.external.notify('LoadedExternalScripts ' + __externalScripts__);
		                if(__externalScripts__ <= 0) {
			                var elem = document.getElementById('__MMAdDiv__');
			                var x = elem.getElementsByTagName('script');
			                for(var i = 0; i < x.length; i++) {
				                if((x[i].getAttribute('src') == null) || (x[i].getAttribute('src').length == 0)) {
                                    tmpFun = new Function(x[i].text);
                                    tmpFun();
				                }
			                }
                            if(__onload__)
                                __onload__();
                            if(window.onload)
                                window.onload();
                            window.external.notify('LoadedExternalScripts End');
		                }
	                }

                    function __UnloadScripts__() {
	                    var x = document.getElementsByTagName('script');	 
	                    for(var i = x.length - 1; i >= 0; i--)
	                    {
		                    if(x[i].getAttribute('id') != '__MMAdScript__')
			                    x[i].parentNode.removeChild(x[i]);
	                    }
                        __onload__ = null;
                        window.onload = null;
                        __externalScripts__ = 0;
                    }

                    function __LoadExternalScript__(scriptUrl) {
                        var fileref = document.createElement('script');
                        window.external.notify(scriptUrl);
                        fileref.onreadystatechange = function() { window.external.notify(fileref.readyState + fileref.getAttribute('src')); if(fileref.readyState == 'loaded' || fileref.readyState == 'complete') __LoadedExternalScripts__(); };
                        fileref.setAttribute('type','text/javascript');
                        fileref.setAttribute('src', scriptUrl);
                        var head = document.getElementsByTagName('head')[0];
                        head.appendChild(fileref);
                    }

                    function __SetMMAdDivContent__(contentStr) {
                        try
                        {
                        __UnloadScripts__();
                        // Set the content
                        var elem = document.getElementById('__MMAdDiv__');
                        elem.innerHTML = contentStr;
                        // Add onerror handlers for the images
                        for(var i = 0; i < document.images.length; ++i) {
						    document.images[i].onerror = function() { window.external.notify('onerror'); };
                        }
                        // Load the scripts
                        var x = elem.getElementsByTagName('script');
                        for(var i = 0; i < x.length; i++) {
                            if((x[i].getAttribute('src') != null) && (x[i].getAttribute('src').length > 0)){
                                ++__externalScripts__; window.external.notify('found ' + __externalScripts__ + x[i].getAttribute('src')); }
                        }
                        window.external.notify('found ' + __externalScripts__);
                        if(__externalScripts__ == 0) {
                            __LoadedExternalScripts__();
                        }
                        else {
                            for(var i = 0; i < x.length; i++) {
                                if((x[i].getAttribute('src') != null) && (x[i].getAttribute('src').length > 0))
                                    __LoadExternalScript__(x[i].getAttribute('src'));
                             }
                        }
                        }
                        finally{
                        return (document.links.length > 0)?document.links[0].href:null;
                        }
                    }

                </script>
                </head>
                <body>
                    <div id='__MMAdDiv__' style='display:inline;'></div>
                </body>
                </html>";
    public MMAdType AdType{ get { return adType; } set { adType = value; } }
    public object UserInfo { get { return userInfo; } set { userInfo = value; } }
    /// <summary>
    /// Acid and Mxsdk are copied into the request parameters by GetURLParams, and only when they
    /// are not null.
    /// </summary>
    public string Acid { get { return acid; } set { acid = value; } }
    public string Mxsdk { get { return mxsdk; } set { mxsdk = value; } }
    public MMAdView()
    {
      this.InitializeComponent();

      // In the designer the constructor stops after InitializeComponent. The control then shows
      // only its XAML, with no SDK setup, workers or event wiring.
      if (DesignerProperties.IsInDesignTool)
        return;
      TORDEVAN.Initialize();
      this.Background = new SolidColorBrush(Colors.Transparent);
      // Loading triggers the seed navigation. The request pipeline stays idle until the
      // LoadCompleted that follows.
      this.Loaded += MMAdViewLoaded;
      // The click worker follows redirects for a tapped ad, and its done event hands the final
      // landing URI to ClickAdCallback.
      navigateRedirectsWorkerClick = new NavigateRedirectsWorker(NavigateRedirectsWorker.Mode.AdClick, this, null);
      navigateRedirectsWorkerClick.done += ClickAdCallback;
      // Sets up the separate worker and download handler used for ad requests.
      InitializeController();
    }

    void MMAdViewLoaded(object sender, RoutedEventArgs e)
    {
      // This runs on every Loaded event, and each one reloads the seed page. That is why
      // LoadCompleted checks html and injects the current ad again.
      MMAdViewBrowser.NavigateToString(SEED_HTML);
    }

    /// <summary>
    /// Adds parameters to the caller's dictionary and overwrites any keys already there. Subclasses
    /// can override it to add their own.
    /// </summary>
    internal virtual void GetURLParams(Dictionary<String, String> urlParams)
    {
      if (Acid != null)
        urlParams["acid"] = Acid;

      if (Mxsdk != null)
        urlParams["mxsdk"] = Mxsdk;

      // The size parameters are left out only when RenderSize is Size.Empty.
      if (RenderSize.IsEmpty)
        return;

      // The casts drop fractions. A rendered size of 480 by 79.6 gives hswd "480" and hsht "79".
      urlParams["hsht"] = ((int)RenderSize.Height).ToString();
      urlParams["hswd"] = ((int)RenderSize.Width).ToString();
    }
    /// <summary>
    /// Limits requests to one every 15 seconds per view. The Internal log level skips the limit
    /// without moving the timestamp.
    /// </summary>
    protected bool CanRequestAd()
    {
      if (TORDEVAN.LogLevel == MMLogLevel.Internal)
        return true;

      // Integer division truncates. If the last request was at 100000 ms and now is 108500 ms, the
      // elapsed 8500 ms counts as 8 seconds, so the request is refused and the log says 7 more
      // seconds are needed. At 115000 ms the elapsed time is exactly 15 seconds, so the request
      // passes and the timestamp moves to 115000.
      if ((TORDEVAN.CurrentTimeMillis() - lastAdRequest) / 1000 >= 15)
      {
        lastAdRequest = TORDEVAN.CurrentTimeMillis();
        return true;
      }
      else
      {
        int secondsLastRequest = (int)((TORDEVAN.CurrentTimeMillis() - lastAdRequest) / 1000);
        TORDEVAN.Debug.WriteLine("Cannot request ad. Last ad request was {0} seconds ago. Next ad can be requested in {1} seconds.", secondsLastRequest, 15 - secondsLastRequest);
        return false;
      }
    }
    private void DisplayAd(string adResponse, bool freshAd)
    {
      // Both fields are stored before the dispatch, so a LoadCompleted that happens before the
      // queued injection already sees the new markup.
      html = adResponse;
      freshHtml = freshAd;
      Dispatcher.BeginInvoke(() =>
      {
        // Reset runs on every display so settings left by the previous ad do not carry over.
        // Notifications sent by the new ad's scripts then change them.
        adSettings.Reset();
        // An empty response only resets the settings. The previous content and nextUrl stay as
        // they were.
        if (adResponse.Length <= 0)
          return;
        try
        {
          // The prefix is a hidden element, so it adds nothing visible to the ad.
          adResponse = "<span style='display:none;'>browser hack - this span is needed for the scripts to be executed</span>" + adResponse;
          // The script returns null when the content has no links, so nextUrl becomes null and
          // later taps do nothing.
          nextUrl = (string)MMAdViewBrowser.InvokeScript("__SetMMAdDivContent__", new String[] { adResponse });
          // Makes the browser visible again, which undoes a collapse caused by an earlier image
          // onerror. If the injection throws, the empty catch leaves visibility and nextUrl
          // unchanged.
          MMAdViewBrowser.Visibility = Visibility.Visible;
          TORDEVAN.Verbose.WriteLine("nextUrl: " + nextUrl);
        }
        catch (Exception)
        {
        }
      });
    }
    private void ClickAdCallback(object sender, EventArgs e)
    {
      // When the redirect worker reports handled, the redirect has already been dealt with, and
      // when it failed there is no landing page, so neither the overlay nor the browser is opened.
      if (navigateRedirectsWorkerClick.handled || navigateRedirectsWorkerClick.redirectionUri == null)
        return;
      // The overlay path runs on the UI dispatcher because it builds and opens UI elements. The
      // other branch hands the landing page to the system browser task.
      if (adSettings.shouldLaunchToOverlay)
        Deployment.Current.Dispatcher.BeginInvoke(() =>
        {
          // Assumes the root visual is a ContentControl such as the phone frame. If its content is
          // not a PhoneApplicationPage, no overlay opens and the system browser is not used as a
          // fallback either.
          PhoneApplicationPage rootPage = ((ContentControl)Application.Current.RootVisual).Content as PhoneApplicationPage;
          if (rootPage == null)
            return;
          // MMOverlayView gets a copy of adSettings as they are at click time, because AdSettings
          // is a struct.
          MMOverlayView overlayView = new MMOverlayView(rootPage, adSettings);
          // Opening and closing the overlay are forwarded to OverlayOpened and OverlayClosed,
          // which subclasses can override.
          overlayView.OverlayPopup.Closed += OverlayClosed;
          overlayView.OverlayPopup.Opened += OverlayOpened;
          overlayView.MMOverlayViewBrowser.Source = navigateRedirectsWorkerClick.redirectionUri;
          overlayView.Open();
        });
      else
      {
        WebBrowserTask task = new WebBrowserTask();
        // The whole landing URI is percent-escaped with EscapeDataString before it is handed to
        // the task.
        task.URL = Uri.EscapeDataString(navigateRedirectsWorkerClick.redirectionUri.ToString());
        task.Show();
      }
    }

    protected virtual void OverlayOpened(object sender, EventArgs e)
    {
      TORDEVAN.OverlayOpenedEvent(this);
    }
    protected virtual void OverlayClosed(object sender, EventArgs e)
    {
      TORDEVAN.OverlayClosedEvent(this);
    }

    /// <summary>
    /// Works for both taps and shouldOpen notifications. A null URL or one that is not absolute is
    /// ignored. An absolute URL starts the click worker, whose done event later reaches
    /// ClickAdCallback.
    /// </summary>
    private void HandleClick(string url)
    {
      if (url == null)
        return;
      Uri uri;
      if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
        return;
      navigateRedirectsWorkerClick.NavigateRedirects(uri);
    }

    /// <summary>
    /// Returns the text after a notify prefix and its one-character separator, or an empty string
    /// when there is nothing after it. For example, "overlayTitle:Hello" with start 13 gives
    /// "Hello", while a bare "overlayTitle" of length 12 gives "" instead of throwing as Substring
    /// would.
    /// </summary>
    private static string NotifyArgument(string value, int start)
    {
      return value.Length > start ? value.Substring(start) : String.Empty;
    }
    protected virtual void MMAdView_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // Uses the link found in the last injected content, so taps always follow the ad that is
      // currently shown.
      HandleClick(nextUrl);
    }
    protected virtual void MMAdViewBrowser_LoadCompleted(object sender, NavigationEventArgs e)
    {
      // The theme color becomes a CSS string; black, for example, is sent as "rgb(0,0,0)".
      MMAdViewBrowser.InvokeScript("_setBackgroundColor", String.Format("rgb({0},{1},{2})", backgroundColor.R, backgroundColor.G, backgroundColor.B));
      if (html != null)
      {
        // A reload after an ad was shown injects the same markup again with freshHtml false, so a
        // shouldOpen in it will not click by itself.
        DisplayAd(html, false);
      }
      else if (!webBrowserReady)
      {
        webBrowserReady = true;
        // Asks the page for navigator.userAgent. The answer comes back as a "userAgent:"
        // notification and is stored in TORDEVAN.UserAgent.
        MMAdViewBrowser.InvokeScript("_fetchUserAgent");

        if (deferredRequest != null)
        {
          // webBrowserReady is already true here, so this replay runs the request instead of
          // parking it again. The field is cleared afterwards so the request runs only once.
          ChooseCachedAdOrAdRequest(deferredRequest);
          deferredRequest = null;
        }
      }
    }

    /// <summary>
    /// Each notification is matched by prefix with StartsWith, which is case-sensitive. Messages
    /// from the seed script such as "found 2", "attachEvent", "LoadedExternalScripts 0", script
    /// URLs and readyState strings match no branch and are only logged.
    /// </summary>
    protected virtual void MMAdViewBrowser_ScriptNotify(object sender, NotifyEventArgs e)
    {
      TORDEVAN.Debug.WriteLine("******SynoRen: Script Notify: {0}******", e.Value);

      if (e.Value == null)
        return;

      if (e.Value.StartsWith("shouldOverlay"))
      {
        // "shouldOverlay" is 13 characters long, and Remove(0, 14) also drops the separator. So
        // "shouldOverlay:false" gives false, while "shouldOverlay:" and a bare "shouldOverlay"
        // both give true.
        if (e.Value.Length > 13)
          adSettings.shouldLaunchToOverlay = e.Value.Remove(0, 14).Equals("true") || e.Value.Remove(0, 14).Equals("");
        else
          adSettings.shouldLaunchToOverlay = true;
      }
      else if (e.Value.StartsWith("shouldOpen"))
      {
        // The text after "shouldOpen:" is the target URL. The overlay is always forced on, but the
        // click happens only for fresh content.
        string url = NotifyArgument(e.Value, 11);
        adSettings.shouldLaunchToOverlay = true;

        if (!freshHtml)
          return;
        HandleClick(url);
      }
      else if (e.Value.StartsWith("shouldAccelerate"))
      {
        // Uses the same rule as shouldOverlay with a 16-character prefix. Only "true" or an empty
        // value count as true, so "shouldAccelerate:yes" sets false.
        if (e.Value.Length > 16)
        {
          String valueCopied = e.Value.Remove(0, 17);
          adSettings.shouldAccelerate = valueCopied.Equals("true") || valueCopied.Length == 0;
        }
        else
          adSettings.shouldAccelerate = true;
      }
      else if (e.Value.StartsWith("shouldShowBottomBar"))
      {
        // "shouldShowBottomBar" is 19 characters, so its value starts at index 20. A missing value
        // counts as true.
        if (e.Value.Length > 19)
        {
          String valueCopied = e.Value.Remove(0, 20);
          adSettings.shouldShowBottomBar = valueCopied.Equals("true") || valueCopied.Length == 0;
        }
        else
          adSettings.shouldShowBottomBar = true;
      }
      else if (e.Value.StartsWith("shouldEnableBottomBar"))
      {
        // "shouldEnableBottomBar" is 21 characters, so its value starts at index 22. A missing
        // value counts as true.
        if (e.Value.Length > 21)
        {
          String valueCopied = e.Value.Remove(0, 22);
          adSettings.shouldEnableBottomBar = valueCopied.Equals("true") || valueCopied.Length == 0;
        }
        else
          adSettings.shouldEnableBottomBar = true;
      }
      else if (e.Value.StartsWith("shouldShowTitlebar"))
      {
        // "shouldShowTitlebar" is 18 characters, so its value starts at index 19. A missing value
        // counts as true.
        if (e.Value.Length > 18)
        {
          String valueCopied = e.Value.Remove(0, 19);
          adSettings.shouldShowTitlebar = valueCopied.Equals("true") || valueCopied.Length == 0;
        }
        else
          adSettings.shouldShowTitlebar = true;
      }
      else if (e.Value.StartsWith("overlayTitle"))
        adSettings.overlayTitle = NotifyArgument(e.Value, 13);
      else if (e.Value.StartsWith("overlayTransition"))
      {
        // The expected form is name;milliseconds. "overlayTransition:fade;300" sets "fade" and
        // 300. "overlayTransition:slide" sets "slide" and keeps the current time. A time that does
        // not parse is ignored. Because empty entries are removed, ";300" becomes the single entry
        // "300", which is taken as the name.
        string valueCopied = NotifyArgument(e.Value, 18);
        string[] split = valueCopied.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (split.Length > 0)
          adSettings.overlayTransition = split[0];
        long transitionTime;
        if (split.Length > 1 && long.TryParse(split[1], out transitionTime))
          adSettings.transitionTime = transitionTime;
      }
      else if (e.Value.StartsWith("vibrate"))
      {
        // "vibrate:250" vibrates for 250 milliseconds. A value that does not parse as an integer
        // is dropped. A parsed value the vibration controller rejects is caught inside the
        // dispatched call and only logged.
        string valueCopied = NotifyArgument(e.Value, 8);
        int duration;
        if (!Int32.TryParse(valueCopied, out duration))
          return;
        Dispatcher.BeginInvoke(() =>
        {
          try
          {
            VibrateController.Default.Start(new TimeSpan(0, 0, 0, 0, duration));
          }
          catch (ArgumentOutOfRangeException)
          {
            TORDEVAN.Debug.WriteLine("SynoRen: Vibration duration out of range: {0}", duration);
          }
        });
      }
      else if (e.Value.StartsWith("userAgent"))
        TORDEVAN.UserAgent = NotifyArgument(e.Value, 10);
      else if (e.Value.StartsWith("log"))
      {
        // Carries the text from both window.onerror and the page's console.log replacement, after
        // the "log;" prefix, into the JavaScript error event.
        string valueCopied = NotifyArgument(e.Value, 4);
        TORDEVAN.JavascriptErrorEvent(valueCopied);
      }
      else if (e.Value.Equals("onerror")) {
        TORDEVAN.Debug.WriteLine("SynoRen: Ad image failed to load.");
        // A failed ad image hides the whole browser so a broken ad is not shown. The next
        // successful DisplayAd makes it visible again.
        MMAdViewBrowser.Visibility = System.Windows.Visibility.Collapsed;
      }
    }

    #region Controller
    #region Fields
    /// <summary>
    /// Markup fetched in advance for the two full-screen types is kept in memory with the time it
    /// arrived. Check and Display consume it before they look at the cached video ad.
    /// </summary>
    private object fetchedContentLaunch = null;
    private object fetchedContentTransition = null;
    private long fetchedTimeLaunch = 0;
    private long fetchedTimeTransition = 0;
    /// <summary>
    /// Both locks are static, so they serialize settings access and request choosing across every
    /// view in the app.
    /// </summary>
    private static object _ControllerSettingsLock = new object();
    private static object chooseCachedAdOrAdCallLock = new object();
    /// <summary>
    /// Set by RequestAd and cleared on every way out of RequestAd and GetAdCallback. While set, new
    /// requests on this view fail with RequestInProgress.
    /// </summary>
    private bool requestInProgress = false;
    /// <summary>
    /// Kept as one delegate so DownloadAd can attach it and DownloadAdCallback can detach the same
    /// handler.
    /// </summary>
    private EventHandler<EventArgs> downloadAdHandler;
    private NavigateRedirectsWorker navigateRedirectsWorkerRequest;
    #endregion

    #region Controller Settings
    /// <summary>
    /// These settings live in the application's isolated storage settings, so every view shares
    /// them. A missing key reads as an empty string, false or zero.
    /// </summary>
    internal static string LastDownloadedAdName
    {
      get
      {
        Object v = _GetControllerSetting("mmadview_lastdownloadedadName");
        if (v == null) return "";
        return (String)v;
      }
      set
      {
        _SetControllerSetting("mmadview_lastdownloadedadName", value);
      }
    }
    /// <summary>
    /// True from the start of a download until it succeeds. It is set again after a failure, so the
    /// next request tries to resume the download.
    /// </summary>
    internal static bool PendingDownload
    {
      get
      {
        Object v = _GetControllerSetting("mmadview_pendingdownload");
        if (v == null) return false;
        return (bool)v;
      }
      set
      {
        _SetControllerSetting("mmadview_pendingdownload", value);
      }
    }
    /// <summary>
    /// Marks whether the ad named by LastDownloadedAdName has been shown. A shown ad is not shown
    /// again and triggers a new request.
    /// </summary>
    internal static bool LastAdViewed
    {
      get
      {
        Object v = _GetControllerSetting("mmadview_lastadviewed");
        if (v == null) return false;
        return (bool)v;
      }
      set
      {
        _SetControllerSetting("mmadview_lastadviewed", value);
      }
    }
    /// <summary>
    /// Id of the ad whose download was started most recently. It is used to resume that download or
    /// to delete it after repeated failures.
    /// </summary>
    internal static string LastAttemptedDownload
    {
      get
      {
        Object v = _GetControllerSetting("mmadview_lastattempteddownload");
        if (v == null) return "";
        return (String)v;
      }
      set
      {
        _SetControllerSetting("mmadview_lastattempteddownload", value);
      }
    }
    /// <summary>
    /// Goes up by one on each failed download and back to zero on success or purge. Once it reaches
    /// 3, CheckForAdNotDownloaded deletes the ad.
    /// </summary>
    internal static int DownloadAttempts
    {
      get
      {
        Object v = _GetControllerSetting("mmadview_downloadattempts");
        if (v == null) return 0;
        return (int)v;
      }
      set
      {
        _SetControllerSetting("mmadview_downloadattempts", value);
      }
    }

    /// <summary>
    /// The lock covers the Contains check and the read together. The getters cast the result, so a
    /// value stored under the same key with a different type would throw there.
    /// </summary>
    private static Object _GetControllerSetting(String key)
    {
      lock (_ControllerSettingsLock)
      {
        IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
        if (settings.Contains(key))
          return settings[key];
        else
          return null;
      }
    }
    private static void _SetControllerSetting(String key, Object value)
    {
      lock (_ControllerSettingsLock)
      {
        IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
        settings[key] = value;
      }
    }
    #endregion
    private void InitializeController()
    {
      downloadAdHandler = DownloadAdCallback;
      // The request worker hands its result to GetAdCallback. The request itself travels in the
      // worker's UserData.
      navigateRedirectsWorkerRequest = new NavigateRedirectsWorker(NavigateRedirectsWorker.Mode.AdRequest, this, null);
      navigateRedirectsWorkerRequest.done += GetAdCallback;
    }
    /// <summary>
    /// Reports whether Display would have something to show, without showing it. For the matching
    /// full-screen type, fetched markup in memory is checked first, and if the handshake refuses
    /// it, the markup is thrown away. Otherwise the persisted cached ad is checked in order: it
    /// exists, it was not viewed, it is not expired, its files are on disk, and the handshake
    /// allows it. Each failure has its own error code.
    /// </summary>
    internal MMErrorCode Check()
    {
      if (AdType == MMAdType.MMFullScreenAdLaunch && fetchedContentLaunch != null)
      {
        if (HandShake.SharedHandShake().CanDisplayCachedAd(AdType.ToString(), fetchedTimeLaunch))
          return MMErrorCode.None;
        else
        {
          fetchedContentLaunch = null;
          fetchedTimeLaunch = 0;
          return MMErrorCode.DisplayAdNotPermitted;
        }
      }
      else if (AdType == MMAdType.MMFullScreenAdTransition && fetchedContentTransition != null)
      {
        if (HandShake.SharedHandShake().CanDisplayCachedAd(AdType.ToString(), fetchedTimeTransition))
          return MMErrorCode.None;
        else
        {
          fetchedContentTransition = null;
          fetchedTimeTransition = 0;
          return MMErrorCode.DisplayAdNotPermitted;
        }
      }
      else
      {
        CachedAd ad = CachedAd.Load(LastDownloadedAdName);
        if (ad != null)
        {
          if (!LastAdViewed)
          {
            if (!ad.IsExpired())
            {
              if (ad.IsOnDisk())
              {
                // The timing check uses DeferredViewStart, which HandleCachedAdResponse stamps
                // when the ad response arrives.
                if (HandShake.SharedHandShake().CanDisplayCachedAd(AdType.ToString(), ad.VideoAd.DeferredViewStart))
                  return MMErrorCode.None;
                else
                {
                  TORDEVAN.Debug.WriteLine("Cached ad cannot be viewed at this time.");
                  return MMErrorCode.DisplayAdNotPermitted;
                }
              }
              else
              {
                TORDEVAN.Debug.WriteLine("Cached ad could not be found on disk.");
                return MMErrorCode.DisplayAdNotFound;
              }
            }
            else
            {
              TORDEVAN.Debug.WriteLine("Cached ad is expired.");
              return MMErrorCode.DisplayAdExpired;
            }
          }
          else
          {
            TORDEVAN.Debug.WriteLine("Cached ad has already been viewed.");
            return MMErrorCode.DisplayAdAlreadyDisplayed;
          }
        }
        else
        {
          TORDEVAN.Debug.WriteLine("Cached ad file could not be found on disk.");
          return MMErrorCode.DisplayAdNotReady;
        }
      }
    }
    /// <summary>
    /// The start event is raised before anything else. If neither fetched markup nor a cached ad is
    /// found, nothing further happens.
    /// </summary>
    internal void Display()
    {
      TORDEVAN.DisplayStartedEvent(this);
      if (AdType == MMAdType.MMFullScreenAdLaunch && fetchedContentLaunch != null)
      {
        // Fetched markup is shown as fresh content and then cleared. A second Display falls
        // through to the cached video ad.
        DisplayAd((string)fetchedContentLaunch, true);
        fetchedContentLaunch = null;
        fetchedTimeLaunch = 0;
      }
      else if (AdType == MMAdType.MMFullScreenAdTransition && fetchedContentTransition != null)
      {
        DisplayAd((string)fetchedContentTransition, true);
        fetchedContentTransition = null;
        fetchedTimeTransition = 0;
      }
      else
      {
        CachedAd ad = CachedAd.Load(LastDownloadedAdName);
        if (ad != null)
        {
          // The ad is marked viewed before it is shown, so Check then reports
          // DisplayAdAlreadyDisplayed for it.
          LastAdViewed = true;
          ad.Show(AdType.ToString());
        }
      }
    }
    /// <summary>
    /// Deletes every cached ad by its id and resets all persisted controller state. Fetched markup
    /// held in memory by any view is left alone.
    /// </summary>
    public static void ResetCache()
    {
      CachedAd[] ads = CachedAd.LoadAllCachedAds();

      if (ads != null)
        foreach (CachedAd ad in ads)
          CachedAd.Delete(ad.VideoAd.Id);

      LastDownloadedAdName = "";
      LastAdViewed = false;
      PendingDownload = false;
      DownloadAttempts = 0;
      LastAttemptedDownload = "";
    }
    internal static bool TileRunning { get { return tileScheduleRunning; } }
    /// <summary>
    /// Starts an hourly tile update from now using the last downloaded ad's tile image. If there is
    /// no cached ad, the schedule is left unchanged. new Uri requires TileImage to be an absolute
    /// URI string.
    /// </summary>
    internal static void ScheduleFetchedAdTile()
    {
      CachedAd ad = CachedAd.Load(LastDownloadedAdName);
      if (ad == null)
        return;
      tileSchedule.Interval = UpdateInterval.EveryHour;
      tileSchedule.Recurrence = UpdateRecurrence.Interval;
      tileSchedule.StartTime = DateTime.Now;
      tileSchedule.RemoteImageUri = new Uri(ad.TileImage);
      tileSchedule.Start();
      tileScheduleRunning = true;
    }
    internal static void StopTile()
    {
      if (!tileScheduleRunning)
        return;
      tileSchedule.Stop();
      tileScheduleRunning = false;
    }

    /// <summary>
    /// Decides how to serve a request, in this order: park it if the browser is not ready; refuse
    /// it if the server kill flag is set, a request is running, or this ad type is downloading;
    /// resume an interrupted download; remove expired ads; then make a new request or reuse the
    /// cached ad. The kill flag only logs and raises no failure event. The lock is released once
    /// the worker starts, so the asynchronous callbacks run outside it.
    /// </summary>
    internal void ChooseCachedAdOrAdRequest(MMRequest request)
    {
      if (!webBrowserReady)
      {
        deferredRequest = request;
        return;
      }
      lock (chooseCachedAdOrAdCallLock)
      {
        if (HandShake.SharedHandShake().Kill)
          TORDEVAN.Info.WriteLine("The server is no longer allowing ads.");
        else if (requestInProgress)
        {
          TORDEVAN.Debug.WriteLine("There is already an ad request in progress. Defering call for new ad");
          TORDEVAN.RequestFailedEvent(this, request, new MMException(MMErrorCode.RequestInProgress));
        }
        else if (HandShake.SharedHandShake().IsAdTypeDownloading(AdType.ToString()))
        {
          TORDEVAN.Debug.WriteLine("There is a download in progress. Defering call for new ad");
          TORDEVAN.RequestFailedEvent(this, request, new MMException(MMErrorCode.RequestAlreadyCaching));
        }
        else
        {
          TORDEVAN.Debug.WriteLine("No download in progress.");
          if (CheckForAdNotDownloaded())
          {
            TORDEVAN.Debug.WriteLine("Last ad wasn't fully downloaded. Trying download again.");
            // When the resumed download starts, it serves this request and the result is reported
            // through DownloadAdCallback. If the ad record is gone, the flow continues with the
            // normal choice.
            if (DownloadLastAd(request))
              return;
            else
              TORDEVAN.Debug.WriteLine("Could not restart download.");
          }
          else TORDEVAN.Debug.WriteLine("No incomplete downloads.");

          CleanUpExpiredAds();

          // GetAdCallback reads the request back from here, so it is set before any RequestAd call
          // in this method.
          navigateRedirectsWorkerRequest.UserData = request;

          // A fetch always makes a new request. Its result is stored for a later Display rather
          // than shown now.
          if (request.Fetch)
          {
            RequestAd(request);
          }
          else
          {
            string adName = LastDownloadedAdName;

            if (adName.Length > 0)
            {
              CachedAd oldAd = CachedAd.Load(adName);
              if (oldAd != null)
              {
                TORDEVAN.Info.WriteLine("Ad found in the database");
                if (oldAd.IsOnDisk())
                {
                  if (!oldAd.IsExpired())
                  {
                    bool lastAdViewed = LastAdViewed;
                    TORDEVAN.Info.WriteLine("Last ad viewed?: " + lastAdViewed);
                    if (!lastAdViewed)
                    {
                      // The handshake decides whether this unviewed, valid ad may be watched now.
                      // If not, a new ad is requested instead.
                      if (HandShake.SharedHandShake().CanWatchVideoAd(AdType.ToString(), oldAd.VideoAd))
                      {
                        TORDEVAN.Info.WriteLine("Millennial ad return success");
                        LastAdViewed = true;
                        oldAd.Show();
                      }
                      else
                      {
                        TORDEVAN.Info.WriteLine("Outside of the timeout window. Call for a new ad");
                        RequestAd(request);
                      }
                    }
                    else
                    {
                      TORDEVAN.Info.WriteLine("Existing ad has been viewed. Call for a new ad");
                      RequestAd(request);
                    }
                  }
                  else
                  {
                    TORDEVAN.Info.WriteLine("Existing ad is expired. Delete and call for a new ad");
                    CachedAd.Delete(adName);
                    LastDownloadedAdName = "";
                    TORDEVAN.Verbose.WriteLine("Setting last ad name to NULL");
                    RequestAd(request);
                  }
                }
                else
                {
                  TORDEVAN.Info.WriteLine("Last ad can't be found in the file system. Download again.");
                  // The record still exists but its files do not, so the same ad is downloaded
                  // again.
                  DownloadAd(oldAd, request);
                }
              }
              else
              {
                TORDEVAN.Info.WriteLine("Last ad can't be found in the database. Remove any files from the filesystem and call for new ad.");
                // Delete is still called with the name so that files left for the missing record
                // are removed.
                CachedAd.Delete(adName);
                LastDownloadedAdName = "";
                TORDEVAN.Verbose.WriteLine("Setting last ad name to NULL");
                RequestAd(request);
              }
            }
            else
            {
              TORDEVAN.Info.WriteLine("Last ad name is null. Call for new ad.");
              RequestAd(request);
            }
          }
        }
      }

    }
    /// <summary>
    /// The flag is set first. It is cleared here when there is no network or when building or
    /// starting the request throws, for example on a malformed URL. Otherwise GetAdCallback clears
    /// it.
    /// </summary>
    private void RequestAd(MMRequest request)
    {
      requestInProgress = true;
      TORDEVAN.Debug.WriteLine("*********************** SynoRen: Ad Request *****************************");
      try
      {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
          TORDEVAN.Info.WriteLine("Ad request failed, no network available.");
          TORDEVAN.RequestFailedEvent(this, request, new MMException(MMErrorCode.RequestNoNetwork));
          requestInProgress = false;
        }
        else
        {
          string url = TORDEVAN.GetAdRequestString(request.Apid, this);
          TORDEVAN.Debug.WriteLine("SynoRen Calling for Ad: {0}", url);
          navigateRedirectsWorkerRequest.NavigateRedirects(new Uri(url));
        }
      }
      catch (Exception e)
      {
        TORDEVAN.Error.WriteLine(e.Message);
        TORDEVAN.RequestFailedEvent(this, request, new MMException(e));
        requestInProgress = false;
      }
    }
    /// <summary>
    /// Picks a path from the content type, compared in lower case: JSON describes a cached video
    /// ad, HTML is banner or full-screen markup, and anything else is a bad response. The
    /// comparison is exact, so "Text/HTML" matches but "text/html; charset=utf-8" does not.
    /// </summary>
    private void GetAdCallback(object sender, EventArgs e)
    {
      MMRequest request = (MMRequest)navigateRedirectsWorkerRequest.UserData;

      try {
        if (navigateRedirectsWorkerRequest.content == null || navigateRedirectsWorkerRequest.content.Length == 0)
        {
          TORDEVAN.Info.WriteLine("Millennial Ad return failed. No content returned.");
          TORDEVAN.RequestFailedEvent(this, request, new MMException(MMErrorCode.RequestNotFilled));
        }
        else
        {
          string contentType = navigateRedirectsWorkerRequest.contentType ?? "unknown";
          TORDEVAN.Verbose.WriteLine("SynoRen: Content length: " + navigateRedirectsWorkerRequest.content.Length + " -- Content Type: " + contentType);
          if (contentType.ToLower().Equals("application/json"))
            HandleCachedAdResponse(request);
          else if (contentType.ToLower().Equals("text/html"))
          {

            // Tells the handshake that the response carried the video header for this ad type.
            if (navigateRedirectsWorkerRequest.videoXHeader)
              HandShake.SharedHandShake().DidReceiveVideoXHeader(AdType.ToString());

            // Fetched markup is kept only for the two full-screen types. A banner request with
            // Fetch set falls through and is shown at once.
            if (request.Fetch && AdType == MMAdType.MMFullScreenAdLaunch)
            {
              fetchedContentLaunch = navigateRedirectsWorkerRequest.content;
              fetchedTimeLaunch = TORDEVAN.CurrentTimeMillis();
              TORDEVAN.FetchFinishedCachingEvent(this, request);
              // These early returns skip the final line, so they clear the flag themselves.
              requestInProgress = false;
              return;
            }
            else if (request.Fetch && AdType == MMAdType.MMFullScreenAdTransition)
            {
              fetchedContentTransition = navigateRedirectsWorkerRequest.content;
              fetchedTimeTransition = TORDEVAN.CurrentTimeMillis();
              TORDEVAN.FetchFinishedCachingEvent(this, request);
              requestInProgress = false;
              return;
            }

            DisplayAd(navigateRedirectsWorkerRequest.content, true);
            TORDEVAN.GetAdSuccessEvent(this, request);
          }
          else
          {
            TORDEVAN.Debug.WriteLine("Millennial Ad return failed. Unknown content type returned.");
            TORDEVAN.RequestFailedEvent(this, request, new MMException(MMErrorCode.RequestBadResponse));
          }
        }
      }
      catch (Exception exc)
      {
        TORDEVAN.Error.WriteLine(exc.Message);
        TORDEVAN.RequestFailedEvent(this, request, new MMException(exc));
      }
      // Clears the flag for every path that reaches here, including those that raised a failure
      // event or threw an exception.
      requestInProgress = false;
    }
    /// <summary>
    /// A response whose ad is being downloaded right now is only logged, and no success or failure
    /// event is raised for the request. An expired ad is deleted and reported as a bad response.
    /// Otherwise the ad is merged with any saved copy, stamped with the current time and saved,
    /// before the choice of download, show or keep for later.
    /// </summary>
    private void HandleCachedAdResponse(MMRequest request)
    {
      CachedAd ad = JSONHelper.Deserialize<CachedAd>(navigateRedirectsWorkerRequest.content);
      String currentDownload = PreCacheWorker.CurrentDownload;
      if (currentDownload != null && currentDownload.Equals(ad.VideoAd.Id, StringComparison.OrdinalIgnoreCase))
        TORDEVAN.Debug.WriteLine("Ad is currently being downloaded.");
      else if (ad.IsExpired())
      {
        TORDEVAN.Debug.WriteLine("New ad has expiration date in the past. Not downloading ad content.");
        CachedAd.Delete(ad.VideoAd.Id);
        TORDEVAN.RequestFailedEvent(this, request, new MMException(MMErrorCode.RequestBadResponse));
      }
      else
      {
        ad.UpdateWithSavedAd();
        // This timestamp is the start time Check later passes to the handshake when it decides
        // whether the cached ad may be shown.
        ad.VideoAd.DeferredViewStart = TORDEVAN.CurrentTimeMillis();
        ad.Save();

        if (!ad.IsOnDisk())
        {
          TORDEVAN.Debug.WriteLine("Downloading ad...");
          DownloadAd(ad, request);
        }
        else if (!request.Fetch)
        {
          TORDEVAN.Debug.WriteLine("Cached ad is valid. Show.");
          TORDEVAN.GetAdSuccessEvent(this, request);
          TORDEVAN.Debug.WriteLine("Millennial ad return success");
          ad.Show(AdType.ToString());
        }
        else
        {
          // A fetch of an ad already on disk only makes it the current, unviewed cached ad, for a
          // later Display.
          LastDownloadedAdName = ad.VideoAd.Id;
          LastAdViewed = false;
          TORDEVAN.Debug.WriteLine("Cached ad is valid. Moving it to the front of the queue.");
          TORDEVAN.FetchFinishedCachingEvent(this, request);
        }
      }     
    }
    /// <summary>
    /// Returns whether a download should be resumed. With 3 or more failed attempts, it deletes the
    /// last attempted ad, resets the counter and id, and returns false; PendingDownload is left as
    /// it is in that case.
    /// </summary>
    private bool CheckForAdNotDownloaded()
    {
      bool bPendingDownload = PendingDownload;
      TORDEVAN.Verbose.WriteLine("Pending download?: " + bPendingDownload);

      if (DownloadAttempts >= 3)
      {
        TORDEVAN.Verbose.WriteLine("Cached ad download failed too many times. Purging it from the database.");
        CachedAd.Delete(LastAttemptedDownload);
        DownloadAttempts = 0;
        LastAttemptedDownload = "";
        return false;
      }
      else
        return bPendingDownload;
    }
    /// <summary>
    /// The sender is the CachedAd, and the request comes from the UserInfo that DownloadAd set. The
    /// handler is detached and the type's download lock released before any event is raised.
    /// </summary>
    private void DownloadAdCallback(object sender, System.EventArgs e)
    {
      CachedAd ad = (CachedAd)sender;
      MMRequest request = (MMRequest)ad.UserInfo;
      ad.DownloadCompleted -= downloadAdHandler;
      HandShake.SharedHandShake().UnlockAdTypeDownload(AdType.ToString());

      if (ad.DownloadSuccess)
      {
        // A successful download becomes the current, unviewed cached ad and clears every retry
        // counter.
        LastDownloadedAdName = ad.VideoAd.Id;
        LastAdViewed = false;
        PendingDownload = false;
        DownloadAttempts = 0;
        LastAttemptedDownload = "";

        TORDEVAN.FetchFinishedCachingEvent(this, request);
      }
      else
      {
        // A failure leaves PendingDownload true, so the next request resumes the download until
        // the attempt limit is reached.
        DownloadAttempts = DownloadAttempts + 1;
        PendingDownload = true;
        TORDEVAN.FetchFailureEvent(this, request, ad.DownloadException);
      }
    }
    /// <summary>
    /// Locks this ad type's download in the handshake, so ChooseCachedAdOrAdRequest refuses new
    /// requests with RequestAlreadyCaching until DownloadAdCallback unlocks it. The pending flag
    /// and ad id are persisted before the download starts, so an interrupted download can be
    /// resumed.
    /// </summary>
    private void DownloadAd(CachedAd ad, MMRequest request)
    {
      // Lock the Global
      HandShake.SharedHandShake().LockAdTypeDownload(AdType.ToString());

      TORDEVAN.FetchStartedCachingEvent(this);

      PendingDownload = true;
      LastAttemptedDownload = ad.VideoAd.Id;

      // Configure worker
      ad.DownloadCompleted += downloadAdHandler;
      // The handler and UserInfo are both set before Download starts, so the completion callback
      // has them whenever it fires.
      ad.UserInfo = request;

      // Start Download
      ad.Download();
    }
    /// <summary>
    /// Resumes the last attempted download. If that ad record no longer loads, the pending flag is
    /// cleared and false is returned, so the caller goes on with a normal request.
    /// </summary>
    private bool DownloadLastAd(MMRequest request)
    {
      CachedAd ad = CachedAd.Load(LastAttemptedDownload);

      if (ad != null)
      {
        DownloadAd(ad, request);
        return true;
      }
      else
      {
        PendingDownload = false;
        return false;
      }
    }
    /// <summary>
    /// Deletes every cached ad whose expiry has passed. It is called before each request decision,
    /// so expired ads are not picked.
    /// </summary>
    private void CleanUpExpiredAds()
    {
      CachedAd[] ads = CachedAd.LoadAllCachedAds();
      if (ads == null)
        return;

      foreach (CachedAd ad in ads)
        if (ad.IsExpired())
          CachedAd.Delete(ad.VideoAd.Id);
    }
    #endregion

    /// <summary>
    /// A mutable struct held directly in the adSettings field. Changes made through that field
    /// update it in place, while anything it is passed to gets a copy.
    /// </summary>
    internal struct AdSettings
    {
      internal bool shouldLaunchToOverlay;
      internal bool shouldShowTitlebar;
      internal bool shouldShowBottomBar;
      internal bool shouldEnableBottomBar;
      internal bool shouldMakeOverlayTransparent;
      internal int shouldResizeOverlay;
      internal string overlayTitle;
      internal string overlayTransition;
      internal long transitionTime;
      internal bool shouldAccelerate;
      internal string overlayOrientation;

      /// <summary>
      /// Defaults for a newly shown ad: no overlay launch, no title bar, a bottom bar that is shown
      /// and enabled, the title "Advertisement", a "flip" transition of 600, and orientation
      /// "both". ScriptNotify never changes shouldMakeOverlayTransparent, shouldResizeOverlay or
      /// overlayOrientation, so they keep these values here.
      /// </summary>
      internal void Reset()
      {
        shouldLaunchToOverlay = false;
        shouldShowTitlebar = false;
        shouldShowBottomBar = true;
        shouldEnableBottomBar = true;
        shouldMakeOverlayTransparent = false;
        shouldResizeOverlay = 0;
        overlayTitle = "Advertisement";
        overlayTransition = "flip";
        transitionTime = 600;
        shouldAccelerate = false;
        overlayOrientation = "both";
      }
    }
  }
}
