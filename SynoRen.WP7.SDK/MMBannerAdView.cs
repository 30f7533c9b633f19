/*
 * Shows a banner ad that loads either on demand through GetAd or repeatedly from a
 * DispatcherTimer, whose tick calls GetAd with RefreshApid and the two Refresh delegates. Setting
 * RefreshTimer starts or stops that timer, and GetURLParams sends the same value as "ar", so the
 * timer and the request agree on the refresh mode. The timer is paused while the ad's overlay is
 * open and restarted when it closes. In the designer no timer is wired, and a placeholder image
 * replaces the browser.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Threading;
using SynoRen.WP7.SDK.CachedAds;

namespace SynoRen.WP7.SDK
{
    public class MMBannerAdView : MMAdView
    { 
        public Color BackgroundColor
        {
            get
            {
                return backgroundColor;
            }

            set
            {
                backgroundColor = value;
            }
        }

        private int refreshTimer = TORDEVAN.REFRESH_TIMER_OFF; // in seconds, minimum 15; -1 is disabled (manual)
        public int RefreshTimer 
        { 
            get
            {
                return refreshTimer;
            }

            set
            {                
                // Any value at or below REFRESH_TIMER_OFF is stored as exactly REFRESH_TIMER_OFF,
                // so the equality checks in ResumeRefreshTimer and GetURLParams recognise manual
                // mode.
                if (value <= TORDEVAN.REFRESH_TIMER_OFF)
                {
                    TORDEVAN.Debug.WriteLine("RefreshTimer disabled.");
                    refreshTimer = TORDEVAN.REFRESH_TIMER_OFF;
                    if (refreshDispatchTimer.IsEnabled)
                    {
                        refreshDispatchTimer.Stop();
                    }
                }
                else
                {
                    // A non-negative value under MIN_REFRESH is raised to MIN_REFRESH, and larger
                    // values are kept; the stored field, not value, sets the interval.
                    refreshTimer = (value < TORDEVAN.MIN_REFRESH && value >= 0) ? TORDEVAN.MIN_REFRESH : value;
                    TORDEVAN.Debug.WriteLine("RefreshTimer enabled: {0} seconds", value);
                                        
                    // TimeSpan takes days, hours, minutes, seconds and milliseconds, so a stored
                    // 30 gives a 30-second interval; Start is called even if the timer is already
                    // running.
                    refreshDispatchTimer.Interval = new TimeSpan(0,0,0,refreshTimer,0);
                    refreshDispatchTimer.Start();
                }                
            } 
        }


        private string refreshApid;
        public string RefreshApid 
        { 
            get
            {
                return refreshApid;
            }
            set
            {
                // Assigning null clears only this property and leaves HandShake's Apid as it was;
                // later ticks then go through GetAd's null-apid branch.
                refreshApid = value;
                if (value != null)
                {
                    SynoRen.WP7.SDK.CachedAds.HandShake.Apid = value;
                }
            }
        }

        public MMRequestSucceededDelegate RefreshSuccessDelegate { get; set; }
        public MMRequestFailedDelegate RefreshFailureDelegate { get; set; }
    
        /// <summary>
        /// The field initializer creates the timer before the constructor body runs, so the
        /// RefreshTimer setter can always use it.
        /// </summary>
        private DispatcherTimer refreshDispatchTimer = new DispatcherTimer();

        public MMBannerAdView()
        {
            if (!DesignerProperties.IsInDesignTool)
            {
                // Reflection turns geolocation on only when the browser type has an
                // IsGeolocationEnabled property; otherwise nothing is set.
                var geoLocationProp = this.MMAdViewBrowser.GetType().GetProperty("IsGeolocationEnabled");
                if (geoLocationProp != null)
                    geoLocationProp.SetValue(this.MMAdViewBrowser, true, null);

                this.AdType = MMAdType.MMBannerAdBottom;
                HandShake.SharedHandShake().OverrideAdRefresh(this);
                // The lambda reads the Refresh properties each time the timer fires, so changes
                // made to them take effect at the next tick.
                refreshDispatchTimer.Tick += (sender, eventArgs) => this.GetAd(RefreshApid, RefreshSuccessDelegate, RefreshFailureDelegate);                
            }
            else
            {
                // Designer profile:
                this.MMAdViewBrowser.Visibility = System.Windows.Visibility.Collapsed;
                this.LayoutRoot.Children.Add(new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage { UriSource = new Uri("images/banner.png", UriKind.Relative) } });                
            }
        }

        /// <summary>
        /// With a null apid only the failure delegate is told, and no request is built; other
        /// failures are reported through TORDEVAN with the request.
        /// </summary>
        public void GetAd(string apid, MMRequestSucceededDelegate successDelegate = null, MMRequestFailedDelegate failureDelegate = null) {
            if (apid != null)
            {
                MMRequest request = new MMRequest(apid, successDelegate, failureDelegate, false);
                SynoRen.WP7.SDK.CachedAds.HandShake.Apid = apid;
                if (CanRequestAd())
                {
                    try
                    {
                        // Any exception from choosing or sending the request is wrapped in an
                        // MMException and reported like a refusal, so GetAd does not throw here.
                        ChooseCachedAdOrAdRequest(request);
                    }
                    catch (Exception ex)
                    {
                        TORDEVAN.GetAdFailureEvent(this, request, new MMException(ex));
                    }
                }
                else
                {
                    TORDEVAN.GetAdFailureEvent(this, request, new MMException(MMErrorCode.RequestNotPermitted));
                }
            }
            else
            {
                TORDEVAN.Error.WriteLine("Cannot do GetAd without an apid.");
                if (failureDelegate != null)
                {
                    failureDelegate(this, new MMException(MMErrorCode.InvalidParameter));
                }
            }
        }


        public void PauseRefreshTimer()
        {
            if (refreshDispatchTimer.IsEnabled)
            {
                TORDEVAN.Debug.WriteLine("Pausing the refresh timer.");
                refreshDispatchTimer.Stop();
            }
        }

        public void ResumeRefreshTimer()
        {
            // Restarts whenever a refresh period is set, whether or not the timer was paused,
            // using the Interval from the last RefreshTimer assignment.
            if (refreshTimer != TORDEVAN.REFRESH_TIMER_OFF)
            {
                TORDEVAN.Debug.WriteLine("Resuming the refresh timer.");
                refreshDispatchTimer.Start();
            }
        }

        internal override void GetURLParams(System.Collections.Generic.Dictionary<string,string> urlParams) {
            // Example: refreshTimer 30 gives "ar"="30", and the off value gives "manual".
            urlParams["ar"] = refreshTimer == TORDEVAN.REFRESH_TIMER_OFF ? "manual" : refreshTimer.ToString();
            urlParams["cachedvideo"] = "false";
            urlParams["video"] = "false";
            urlParams["reqtype"] = "getad";
            base.GetURLParams(urlParams);
        }


        /// <summary>
        /// Pausing first keeps a tick from replacing the ad while its overlay is shown.
        /// </summary>
        protected override void OverlayOpened(object sender, EventArgs e)
        {
            PauseRefreshTimer();
            
            base.OverlayOpened(sender, e);
        }

        protected override void OverlayClosed(object sender, EventArgs e)
        {
            ResumeRefreshTimer();
            
            base.OverlayClosed(sender, e);
        }

        protected override void MMAdView_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {            
            base.MMAdView_Click(sender, e);
        }

        protected override void MMAdViewBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            base.MMAdViewBrowser_LoadCompleted(sender, e);
        }

        protected override void MMAdViewBrowser_ScriptNotify(object sender, Microsoft.Phone.Controls.NotifyEventArgs e)
        {
            base.MMAdViewBrowser_ScriptNotify(sender, e);
        }
    }
}
