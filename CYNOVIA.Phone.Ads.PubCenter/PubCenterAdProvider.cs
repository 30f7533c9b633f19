/*
 * Wraps a Microsoft Advertising AdControl as an ad provider. ProvideAd builds a fixed 480 by 80
 * control from the Application and AdUnit properties, or from test identifiers when IsTest is set,
 * and hooks weak listeners to its refresh, engagement and error events. Those events become the
 * base class notifications OnNewAd, OnAdEngaged, OnNoAd and OnAdError, and the control is shown or
 * collapsed to match. Clean detaches the listeners that the latest ProvideAd call stored.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using CYNOVIA.Phone.Ads.Provider;
using CYNOVIA.Phone.Ads.Utils;
using Microsoft.Advertising;
using Microsoft.Advertising.Mobile.UI;

namespace CYNOVIA.Phone.Ads.PubCenter
{
    public class PubCenterAdProvider : BaseAdProvider
    {
        /// <summary>
        /// Registered with no metadata, so Application reads null until it is set.
        /// </summary>
        public static readonly DependencyProperty ApplicationProperty = DependencyProperty.Register("Application", typeof (string), typeof (PubCenterAdProvider), null);

        public static readonly DependencyProperty AdUnitProperty = DependencyProperty.Register("AdUnit", typeof (string), typeof (PubCenterAdProvider), null);

        private WeakEventListener<PubCenterAdProvider, object, EventArgs> _adRefreshedListener;

        private WeakEventListener<PubCenterAdProvider, object, EventArgs> _adIsEngagedListener;

        private WeakEventListener<PubCenterAdProvider, object, AdErrorEventArgs> _adErrorOccurredListener;

        [Category("Ad")]
        public string Application 
        {
            get { return (string) GetValue(ApplicationProperty); }
            set { SetValue(ApplicationProperty, value); }
        }

        [Category("Ad")]
        public string AdUnit
        {
            get { return (string) GetValue(AdUnitProperty); }
            set { SetValue(AdUnitProperty, value); }
        }

        public override string Name
        {
            get { return "PubCenter"; }
        }

 
        public override FrameworkElement ProvideAd()
        {
            // When IsTest is true, Application and AdUnit are ignored in favour of the fixed test
            // identifiers. A blank or whitespace CountryCode becomes null rather than being passed
            // through.
            var control = new AdControl(IsTest ? "test_client" : Application, IsTest ? "TextAd" : AdUnit, true)
                              {
                                  Height = 80, 
                                  Width = 480,
                                  CountryOrRegion = string.IsNullOrWhiteSpace(CountryCode) ? null : CountryCode,
                                  IsAutoCollapseEnabled = true
                              };

            // OnDetachAction captures this local control, so detaching unsubscribes from the same
            // control the handler was added to.
            _adRefreshedListener = new WeakEventListener<PubCenterAdProvider, object, EventArgs>(this)
                                       {
                                           OnEventAction = (instance, source, args) => instance.ControlAdRefreshed(source as AdControl),
                                           OnDetachAction = (weak) => control.AdRefreshed -= weak.OnEvent
                                       };
            control.AdRefreshed += _adRefreshedListener.OnEvent;
            
            _adIsEngagedListener = new WeakEventListener<PubCenterAdProvider, object, EventArgs>(this)
            {
                OnEventAction = (instance, source, args) => instance.ControlIsEngagedChanged(),
                OnDetachAction = (weak) => control.IsEngagedChanged -= weak.OnEvent
            };
            control.IsEngagedChanged += _adIsEngagedListener.OnEvent;

            _adErrorOccurredListener = new WeakEventListener<PubCenterAdProvider, object, AdErrorEventArgs>(this)
                                           {
                                               OnEventAction = (instance, source, args) => instance.ControlErrorOccurred(source as AdControl, args),
                                               OnDetachAction = (weak) => control.ErrorOccurred -= weak.OnEvent
                                           };
            control.ErrorOccurred += _adErrorOccurredListener.OnEvent;

            return control;

        }

        /// <summary>
        /// Reaches only the listeners from the most recent ProvideAd call, because each call
        /// overwrites these fields.
        /// </summary>
        public override void Clean()
        {
            _adErrorOccurredListener = _adErrorOccurredListener.DetachToNull();
            _adIsEngagedListener = _adIsEngagedListener.DetachToNull();
            _adRefreshedListener = _adRefreshedListener.DetachToNull();
        }

        private void ControlIsEngagedChanged()
        {
            OnAdEngaged();
        }

        private void ControlErrorOccurred(AdControl control, AdErrorEventArgs e)
        {
            // An exact match on this message separates an empty ad inventory, reported through
            // OnNoAd, from every other failure, which goes to OnAdError. Both branches collapse
            // the control, so a failed slot takes no space.
            if (e.Error.Message == "No ad available.")
            {
                control.Visibility = Visibility.Collapsed;
                OnNoAd();
            }
            else
            {
                control.Visibility = Visibility.Collapsed;
                OnAdError(e.Error);
            }
        }

        private void ControlAdRefreshed(AdControl control)
        {
            if (control != null)
            {
                // Makes the control visible again after an earlier error collapsed it, then
                // reports the new ad.
                control.Visibility = Visibility.Visible;
                OnNewAd();
            }
        }

        /// <summary>
        /// Only writes a debug line, which shows in the output when the provider is actually
        /// collected.
        /// </summary>
        ~PubCenterAdProvider()
        {
			Debug.WriteLine("--Finalizing " + this.GetType().FullName);
        }
    }
}
