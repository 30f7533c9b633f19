/*
 * Wraps an AdMob banner so the shared ad-provider base can create it, follow its events and
 * release it. ProvideAd builds a collapsed BannerAd from AdUnit and the base CountryCode, then
 * hooks four banner events through listener objects that forward to the private handlers. Those
 * handlers show or hide the banner and raise the base notifications for a new ad, no ad, an error
 * or engagement. Clean detaches the four listeners that ProvideAd stored.
 */
namespace CYNOVIA.Phone.Ads.AdMob
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using CYNOVIA.Phone.Ads.Provider;
    using Google.AdMob.Ads.WindowsPhone7;
    using Google.AdMob.Ads.WindowsPhone7.WPF;
    using CYNOVIA.Phone.Ads.Utils;
    using Microsoft.Phone.Info;

    public class AdMobAdProvider : BaseAdProvider
    {
        /// <summary>
        /// Backing store for AdUnit, registered without metadata, so its default is null, which
        /// ProvideAd rejects.
        /// </summary>
        public static readonly DependencyProperty AdUnitProperty = DependencyProperty.Register("AdUnit", typeof(string), typeof(AdMobAdProvider), null);
        /// <summary>
        /// The listeners are kept in fields so that Clean can later unsubscribe them from the
        /// banner they were attached to.
        /// </summary>
        private WeakEventListener<AdMobAdProvider, object, RoutedEventArgs> _adReceivedListener;
        private WeakEventListener<AdMobAdProvider, object, AdException> _adFailedListener;
        private WeakEventListener<AdMobAdProvider, object, RoutedEventArgs> _adPresentingScreenListener;
        private WeakEventListener<AdMobAdProvider, object, RoutedEventArgs> _adLeavingApplicationListener;

        public override string Name
        {
            get
            {
                return "AdMob";
            }
        }

        private bool _isTest;
        /// <summary>
        /// A plain field rather than a dependency property, so IsTest cannot be bound or styled
        /// like AdUnit.
        /// </summary>
        public override bool IsTest
        {
            get { return _isTest; }
            set { _isTest = value; }
        }

        [Category("Ad")]
        public string AdUnit
        {
            get
            {
                return (string)this.GetValue(AdUnitProperty);
            }
            set
            {
                this.SetValue(AdUnitProperty, value);
            }
        }

        public override FrameworkElement ProvideAd()
        {
            // A null or empty AdUnit throws before any control is built; in test mode the message
            // gets an extra sentence.
            if (string.IsNullOrEmpty(this.AdUnit))
            {
                string msg = "Please include a correct 'AdUnit'.";
                if (this.IsTest)
                {
                    msg = string.Format("{0} Also in TestMode.", msg);
                }
                throw new Exception(msg);
            }

            // The banner starts collapsed and becomes visible only when AdReceived fires.
            var control = new BannerAd
            {
                AdUnitID = AdUnit,
                LocationDescription = this.CountryCode,
                Visibility = Visibility.Collapsed
            };

            if (this.IsTest)
            {
                // In test mode this device's unique id, Base64-encoded, is added to the banner's
                // test device list.
                control.TestDeviceIDs.Add(Convert.ToBase64String((byte[])DeviceExtendedProperties.GetValue(@"DeviceUniqueId")));
            }

            // Each OnDetachAction captures this call's control, so detaching unsubscribes from
            // exactly the banner built here.
            this._adReceivedListener = new WeakEventListener<AdMobAdProvider, object, RoutedEventArgs>(this)
            {
                OnEventAction = (instance, source, args) => instance.AdReceived(source),
                OnDetachAction = weak => control.AdReceived -= weak.OnEvent
            };
            control.AdReceived += this._adReceivedListener.OnEvent;
            this._adFailedListener = new WeakEventListener<AdMobAdProvider, object, AdException>(this)
            {
                OnEventAction = (instance, source, args) => instance.AdFailed(source, args),
                OnDetachAction = weak => control.AdFailed -= weak.OnEvent
            };
            control.AdFailed += this._adFailedListener.OnEvent;
            this._adPresentingScreenListener = new WeakEventListener<AdMobAdProvider, object, RoutedEventArgs>(this)
            {
                OnEventAction = (instance, source, args) => instance.AdPresentingScreen(),
                OnDetachAction = weak => control.AdPresentingScreen -= weak.OnEvent
            };
            control.AdPresentingScreen += this._adPresentingScreenListener.OnEvent;
            this._adLeavingApplicationListener = new WeakEventListener<AdMobAdProvider, object, RoutedEventArgs>(this)
            {
                OnEventAction = (instance, source, args) => instance.AdLeavingApplication(source, args),
                OnDetachAction = weak => control.AdLeavingApplication -= weak.OnEvent
            };
            control.AdLeavingApplication += this._adLeavingApplicationListener.OnEvent;

            return control;
        }

        public override void Clean()
        {
            // Each field is replaced by whatever DetachToNull returns; the four calls do not
            // depend on one another's order.
            this._adFailedListener = this._adFailedListener.DetachToNull();
            this._adLeavingApplicationListener = this._adLeavingApplicationListener.DetachToNull();
            this._adPresentingScreenListener = this._adPresentingScreenListener.DetachToNull();
            this._adReceivedListener = this._adReceivedListener.DetachToNull();
        }

        private void AdReceived(object sender)
        {
            // The cast only guards the visibility change; OnNewAd is raised even if the sender is
            // not a BannerAd.
            var ad = sender as BannerAd;
            if (ad != null)
            {
                ad.Visibility = Visibility.Visible;
            }

            this.OnNewAd();
        }

        private void AdFailed(object sender, AdException exception)
        {
            // Only NoFill is treated as having no ad and hides the banner; any other error code
            // goes to OnAdError and leaves visibility unchanged.
            if (exception.ErrorCode == ErrorCode.NoFill)
            {
                var ad = sender as BannerAd;
                if (ad != null)
                {
                    ad.Visibility = Visibility.Collapsed;
                }
                this.OnNoAd();
            }
            else
            {
                this.OnAdError(exception);
            }
        }

        private void AdPresentingScreen()
        {
            // Opening an ad screen and leaving the application both report the same engagement
            // notification.
            this.OnAdEngaged();
        }

        private void AdLeavingApplication(object sender, RoutedEventArgs e)
        {
            this.OnAdEngaged();
        }

        ~AdMobAdProvider()
        {
            // Writes a debug trace with the type name when the runtime finalizes an instance.
            System.Diagnostics.Debug.WriteLine("--Finalizing " + this.GetType().FullName);
        }
    }
}
