/*
 * Builds a fixed-size banner ad view from the Apid and AdType dependency properties, requests an
 * ad for it and reports the outcome back through the base provider. ProvideAd creates the view and
 * a pair of listeners whose callbacks route success to ControlAdSuccess and failure to
 * ControlAdFailure, each of which hands OnNewAd or OnNoAd to ExecuteOnDispatcher. The listeners
 * are kept in fields so that Clean can detach them later, which means Clean relies on ProvideAd
 * having run first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using CYNOVIA.Phone.Ads.Provider;
using CYNOVIA.Phone.Ads.Utils;
using SynoRen.WP7.SDK;

namespace CYNOVIA.Phone.Ads.SynoRen {
  public class SynoRenAdProvider : BaseAdProvider {

    #region Dependency properties

    public static readonly DependencyProperty ApidProperty =
      DependencyProperty.Register("Apid", typeof (string), typeof (SynoRenAdProvider), null);

    public static readonly DependencyProperty AdTypeProperty =
      DependencyProperty.Register("AdType", typeof (AdType), typeof (SynoRenAdProvider),
                                  new PropertyMetadata(AdType.Bottom));

    #endregion

    #region Instances

    private WeakEventListener<SynoRenAdProvider, MMAdView, MMException> _adFailureListener;
    private WeakEventListener<SynoRenAdProvider, MMAdView>              _adSuccessListener;

    #endregion

    #region Overrides of AdProvider

    public override string Name {
      get { return "SynoRen"; }
    }

    [Category("Ad")]
    public string Apid {
      get { return (string) GetValue(ApidProperty); }
      set { SetValue(ApidProperty, value); }
    }

    [Category("Ad")]
    public AdType AdType {
      get { return (AdType) GetValue(AdTypeProperty); }
      set { SetValue(AdTypeProperty, value); }
    }

    #region Interface methods

    /// <summary>
    /// Only Top selects the top banner, and Bottom or any other value falls through to the bottom
    /// banner.
    /// </summary>
    private MMAdType Convert(AdType type) {
      switch (type) {
        case AdType.Top:
          return MMAdType.MMBannerAdTop;
        default:
          return MMAdType.MMBannerAdBottom;
      }
    }

    public override FrameworkElement ProvideAd() {
      // The background color is read from the current theme's PhoneBackgroundBrush resource, so
      // the ad follows the phone's light or dark theme.
      var ad = new MMBannerAdView {
                                    BackgroundColor = (Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush).Color,
                                    RefreshTimer    = 60,
                                    Height          = 60,
                                    Width           = 480,
                                    AdType          = Convert(AdType),
                                  };

      // Both handlers ignore the event arguments, so failure details in the exception are dropped
      // and only the outcome is passed on.
      _adFailureListener = new WeakEventListener<SynoRenAdProvider, MMAdView, MMException>(this) {
        OnEventAction  = (instance, source, args) => instance.ControlAdFailure(),
        OnDetachAction = weak => { },
      };
      _adSuccessListener = new WeakEventListener<SynoRenAdProvider, MMAdView>(this) {
        OnEventAction  = (instance, source) => instance.ControlAdSuccess(),
        OnDetachAction = weak => { },
      };

      // The listeners' OnEvent methods are passed as callbacks, so the ad view calls back through
      // the listeners rather than straight into this provider.
      ad.GetAd(Apid, _adSuccessListener.OnEvent, _adFailureListener.OnEvent);

      return ad;
    }

    public override void Clean() {
      // Each field is replaced by the result of DetachToNull.
      _adFailureListener = _adFailureListener.DetachToNull();
      _adSuccessListener = _adSuccessListener.DetachToNull();
    }
    #endregion
    #region Control methods

    void ControlAdSuccess() {
      ExecuteOnDispatcher(OnNewAd);
    }

    void ControlAdFailure() {
      ExecuteOnDispatcher(OnNoAd);
    }

    #endregion

    #endregion
  }
}
