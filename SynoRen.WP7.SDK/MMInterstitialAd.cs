/*
 * Shows a full-screen ad that is fetched in advance and displayed on request. The constructor puts
 * the control in an open Popup. Fetch loads an ad through the shared cached-or-request path, with
 * the request marked as a fetch. IsAdAvailable and both Display overloads consult Check, so
 * Display succeeds only once a fetched ad is ready. Creating the control in the designer throws.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using SynoRen.WP7.SDK.CachedAds;

namespace SynoRen.WP7.SDK
{
    public sealed class MMInterstitialAd : MMAdView
    {
        public MMInterstitialAd()
        {
            if ( DesignerProperties.IsInDesignTool )
            {
                throw new  Exception("Do not add the MMInsterstialAd to your layout.");
            }

            TORDEVAN.Debug.WriteLine("MMAdView Initialized");
            this.AdType = MMAdType.MMFullScreenAdTransition;

            // The control becomes the child of a Popup that opens at once; the Popup itself is not
            // stored in any field.
            new Popup { Child = this, IsOpen = true };
        }

        public void Fetch(string apid, MMRequestSucceededDelegate successDelegate = null, MMRequestFailedDelegate failureDelegate = null)
        {
            if (apid != null)
            {
                MMRequest request = new MMRequest(apid, successDelegate, failureDelegate, true);
                SynoRen.WP7.SDK.CachedAds.HandShake.Apid = apid;
                if (CanRequestAd())
                {
                    // If an ad is already ready, the success delegate is called at once and no new
                    // request is made.
                    if (Check() == MMErrorCode.None)
                    {
                        TORDEVAN.Debug.WriteLine("Ad already fetched and ready for display...");
                        if (successDelegate != null)
                        {
                            successDelegate(this);
                        }
                    }
                    else
                    {
                        TORDEVAN.Debug.WriteLine("Fetching new ad...");
                        try
                        {
                            ChooseCachedAdOrAdRequest(request);
                        }
                        catch ( Exception ex )
                        {
                            // Exceptions from the request path become an MMException passed to
                            // FetchFailureEvent, so Fetch does not throw here.
                            TORDEVAN.FetchFailureEvent(this, request, new MMException(ex));
                        }
                    }
                }
                else
                {
                    TORDEVAN.FetchFailureEvent(this, request, new MMException(MMErrorCode.RequestNotPermitted));
                }
            }
            else
            {
                TORDEVAN.Error.WriteLine("Cannot do Fetch without an apid.");
                if (failureDelegate != null)
                {
                    failureDelegate(this, new MMException(MMErrorCode.InvalidParameter));
                }
            }
        }

        public bool IsAdAvailable()
        {
            return Check() == MMErrorCode.None;            
        }
        
        public bool Display(bool throwException = false)
        {
            MMException displayException;
            // With throwException true, the MMException built from the Check error is thrown
            // instead of returning false.
            if (Display(out displayException))
            {
                return true;
            }
            else
            {
                if (throwException)
                {
                    throw displayException;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool Display(out MMException requestException)
        {            
            // Check runs again at display time, so an earlier IsAdAvailable result is not relied
            // on.
            MMErrorCode error = Check();
            if (error == MMErrorCode.None)
            {
                base.Display();
                requestException = null;
                return true;
            }
            else
            {
                requestException = new MMException(error); 
                return false;
            }
        }

        internal override void GetURLParams(System.Collections.Generic.Dictionary<string, string> urlParams)
        {
            urlParams["cachedvideo"] = "true";
            // HandShake decides video eligibility from the enum name of AdType, formatted with
            // "G".
            urlParams["video"] = SynoRen.WP7.SDK.CachedAds.HandShake.SharedHandShake().CanRequestVideo(this.AdType.ToString("G")) ? "true" : "false";
            string cachedAdsList = CachedAd.CachedAdList();
            // "vid" is set only when CachedAd reports a non-empty list; otherwise the key is left
            // out.
            if (cachedAdsList != null && cachedAdsList.Length > 0)
            {
                urlParams["vid"] = cachedAdsList;
            }
            urlParams["reqtype"] = "fetch";
            // Interstitials do not auto-refresh here, so "ar" is always "manual".
            urlParams["ar"] = "manual";
            base.GetURLParams(urlParams);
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
