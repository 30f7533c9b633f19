using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using AdDuplex;
using CYNOVIA.Phone.Ads.Provider;
using CYNOVIA.Phone.Ads.Utils;

namespace CYNOVIA.Phone.Ads.AdDuplex
{
	public class AdDuplexAdProvider : BaseAdProvider
	{
		/// <summary>
		/// Each call to ProvideAd replaces these three listeners, so Clean reaches only the
		/// listeners of the most recently provided control.
		/// </summary>
		private WeakEventListener<AdDuplexAdProvider, object, AdClickEventArgs> _adClickListener;
		private WeakEventListener<AdDuplexAdProvider, object, AdLoadedEventArgs> _adLoadedListener;
		private WeakEventListener<AdDuplexAdProvider, object, AdLoadingErrorEventArgs> _adLoadingErrorListener;

		/// <summary>
		/// The dependency property for <see cref="App"/>
		/// </summary>
		public static readonly DependencyProperty AppProperty =
			DependencyProperty.Register(
				"App",
				typeof(string),
				typeof(AdDuplexAdProvider),
				null);
		/// <summary>
		/// AdDuplex App Id.
		/// <para>
		/// Note that if <see cref="BaseAdProvider.IsTest"/> is not set to true, you must enter a valid AdDuplex App ID.
		/// </para>
		/// </summary>
		[Category("Ad")]
		public string App
		{
			get { return (string)GetValue(AppProperty); }
			set { SetValue(AppProperty, value); }
		}

		#region BaseAdProvider implementation

		public override string Name { get { return "AdDuplex"; } }

		public override string CountryCode
		{
			protected get;
			set;
		}

		public override FrameworkElement ProvideAd()
		{
			// App and IsTest are read once here, so changing App afterwards does not affect a
			// control that already exists.
			var control = new AdControl { AppId = App, IsTest = this.IsTest };

			// The handlers receive the provider as the instance argument instead of capturing
			// this, so the control's subscription does not reference the provider directly; only
			// the detach action captures the control, which it needs to remove the handler.
			this._adClickListener = new WeakEventListener<AdDuplexAdProvider, object, AdClickEventArgs>(this)
			{
				OnEventAction = (instance, source, args) => instance.AdClick(),
				OnDetachAction = weak => control.AdClick -= weak.OnEvent
			};
			control.AdClick += this._adClickListener.OnEvent;

			this._adLoadedListener = new WeakEventListener<AdDuplexAdProvider, object, AdLoadedEventArgs>(this)
			{
				OnEventAction = (instance, source, args) => instance.AdLoaded(),
				OnDetachAction = weak => control.AdLoaded -= weak.OnEvent
			};
			control.AdLoaded += this._adLoadedListener.OnEvent;

			this._adLoadingErrorListener = new WeakEventListener<AdDuplexAdProvider, object, AdLoadingErrorEventArgs>(this)
			{
				OnEventAction = (instance, source, args) => instance.AdLoadingError(args),
				OnDetachAction = weak => control.AdLoadingError -= weak.OnEvent
			};
			control.AdLoadingError += this._adLoadingErrorListener.OnEvent;


			return control;
		}

		/// <summary>
		/// The detach actions set up in ProvideAd remove the three handlers from the control, and
		/// each field is replaced with the result of DetachToNull.
		/// </summary>
		public override void Clean()
		{
			_adClickListener = _adClickListener.DetachToNull();
			_adLoadedListener = _adLoadedListener.DetachToNull();
			_adLoadingErrorListener = _adLoadingErrorListener.DetachToNull();
		}
		#endregion

		#region AdDuplex specific methods
		/// <summary>
		/// These three methods translate AdDuplex events into base notifications: a loading error
		/// forwards e.Error to OnAdError, a loaded ad calls OnNewAd, and a click calls OnAdEngaged.
		/// </summary>
		private void AdLoadingError(AdLoadingErrorEventArgs e)
		{
			base.OnAdError(e.Error);
		}

		private void AdLoaded()
		{
			base.OnNewAd();
		}

		private void AdClick()
		{
			base.OnAdEngaged();
		}
		#endregion

		/// <summary>
		/// The finalizer only writes the type name to debug output and unsubscribes nothing;
		/// handlers are removed only through Clean.
		/// </summary>
		~AdDuplexAdProvider()
		{
			Debug.WriteLine("--Finalizing " + GetType().FullName);
		}
	}
}
