/*
 * Supplies InnerActive banner ads. ProvideAd creates an empty Grid, has the InneractiveAd SDK
 * display a banner into it, raises the base class's new-ad or no-ad notification from the SDK's
 * result, and returns the Grid.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using InneractiveAdSDK;
using CYNOVIA.Phone.Ads.Provider;

namespace CYNOVIA.Phone.Ads.InnerActive
{
    public class InnerActiveAdProvider : BaseAdProvider
    {
        [Category("Ad")]
        public string App
        {
            get { return (string)GetValue(AppProperty); }
            set { SetValue(AppProperty, value); }
        }

        /// <summary>
        /// Registered with null metadata, so App has no default value and no change callback.
        /// </summary>
        public static readonly DependencyProperty AppProperty =
            DependencyProperty.Register("App", typeof(string),
                typeof(InnerActiveAdProvider),
                null);

        public override string Name
        {
            get { return "InnerActive"; }
        }
        public override FrameworkElement ProvideAd()
        {
            var grid = new Grid();

            // CountryCode is sent under the SDK's zipcode key.
            var ia = new Dictionary<InneractiveAd.IaOptionalParams, string>
                         {{InneractiveAd.IaOptionalParams.Key_Zipcode, CountryCode}};

            // When IsTest is set, App is ignored and a fixed test identifier is sent instead.
            if (InneractiveAd.DisplayAd(IsTest ? "IA_Test" : App, InneractiveAd.IaAdType.IaAdType_Banner, grid, 60, ia))
            {
                OnNewAd();
            }
            else
            {
                OnNoAd();
            }

            // The Grid is returned even when no ad was shown.
            return grid;
        }
        public override void Clean()
        {
        }

        ~InnerActiveAdProvider()
        {
            Debug.WriteLine("--Finalizing " + GetType().FullName);
        }
    }
}
