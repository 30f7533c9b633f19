/*
 * Wraps a MobFox ad control as an ad provider. ProvideAd builds a control set up from Publisher
 * and IsTest, and routes the control's engaged, new-ad and no-ad events to the base-class
 * notifications through listener objects. Clean detaches the listeners that the most recent
 * ProvideAd call stored and sets those fields to null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using CYNOVIA.Phone.Ads.Provider;
using CYNOVIA.Phone.Ads.Utils;
using MobFox.Ads;

namespace CYNOVIA.Phone.Ads.MobFox
{
    public class MobFoxAdProvider: BaseAdProvider
    {
        #region Dependency Properties

        /// <summary>
        /// Dependency property definition for the Publisher property.
        /// </summary>
        public static readonly DependencyProperty PublisherProperty =
            DependencyProperty.Register("Publisher", typeof(string), typeof(MobFoxAdProvider), null);

        /// <summary>
        /// Gets or sets the publisher id passed to the ad control.
        /// </summary>
        [Category("Ad")]
        public string Publisher
        {
            get
            {
                return (string)GetValue(PublisherProperty);
            }
            set
            {
                SetValue(PublisherProperty, value);
            }
        }
        #endregion

        #region Implementation

        /// <summary>
        /// One listener per control event. Each is set by ProvideAd and set back to null by Clean.
        /// </summary>
        private WeakEventListener<MobFoxAdProvider, object, global::MobFox.Ads.AdEngagedEventArgs> _adEngagedListener;
        private WeakEventListener<MobFoxAdProvider, object, global::MobFox.Ads.NewAdEventArgs> _newAdListener;
        private WeakEventListener<MobFoxAdProvider, object, global::MobFox.Ads.NoAdEventArgs> _noAdListener;

        public override string Name
        {
            get { return "MobFox"; }
        }

        private string countryCode;
        /// <summary>
        /// Only subclasses can read the stored code; nothing in this class uses it.
        /// </summary>
        public override string CountryCode { protected get => countryCode; set => countryCode = value; }

        public override FrameworkElement ProvideAd()
        {
            var control = new global::MobFox.Ads.AdControl();
            // If Publisher was never set, null is passed to the control unchanged.
            control.PublisherID = Publisher;
            control.VerticalAlignment = VerticalAlignment.Bottom;
            control.TestMode = IsTest;

            _adEngagedListener = new WeakEventListener<MobFoxAdProvider, object, global::MobFox.Ads.AdEngagedEventArgs>(this)
            {
                // The handler uses the instance argument rather than capturing this, so the lambda
                // itself holds no reference to the provider.
                OnEventAction = (instance, source, args) => instance.ControlAdEngaged(),
                OnDetachAction = (weak) => control.AdEngaged -= weak.OnEvent,
            };
            control.AdEngaged += _adEngagedListener.OnEvent;

            _newAdListener = new WeakEventListener<MobFoxAdProvider, object, global::MobFox.Ads.NewAdEventArgs>(this)
            {
                OnEventAction = (instance, source, args) => instance.ControlNewAd(),
                OnDetachAction = (weak) => control.NewAd -= weak.OnEvent,
            };
            control.NewAd += _newAdListener.OnEvent;


            _noAdListener = new WeakEventListener<MobFoxAdProvider, object, global::MobFox.Ads.NoAdEventArgs>(this)
            {
                // Only this event forwards sender and args, but ControlNoAd does not use them.
                OnEventAction = (instance, source, args) => instance.ControlNoAd(source, args),
                OnDetachAction = (weak) => control.NoAd -= weak.OnEvent,
            };
            control.NoAd += _noAdListener.OnEvent;

            return control;
        }

        public override void Clean()
        {
            // Storing the return value back leaves each field with what DetachToNull returns.
            _adEngagedListener = _adEngagedListener.DetachToNull();
            _newAdListener = _newAdListener.DetachToNull();
            _noAdListener = _noAdListener.DetachToNull();
        }

        void ControlNoAd(object sender, global::MobFox.Ads.NoAdEventArgs args)
        {
            OnNoAd();
        }
        void ControlNewAd()
        {
            OnNewAd();
        }
        void ControlAdEngaged()
        {
            OnAdEngaged();
        }

        ~MobFoxAdProvider()
        {
            // The finalizer only writes a debug trace naming the concrete type.
            System.Diagnostics.Debug.WriteLine("--Finalizing " + GetType().FullName);
        }
        #endregion

    }
}
