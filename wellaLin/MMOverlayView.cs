using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using System.IO;

using Microsoft.Phone.Tasks;
using Microsoft.Devices.Sensors;

namespace wellaLin
{
	public partial class MMOverlayView : UserControl
	{
		private int clickBehavior = SHOULD_OVERLAY;
		private static int SHOULD_OVERLAY = 1;
		
		private static int CLICK_TO_MARKETPLACE = 4;
		
		private bool debugMode = true;
		
		private readonly EventHandler<System.ComponentModel.CancelEventArgs> backKeyPressHandler;
		private readonly Microsoft.Phone.Shell.IApplicationBar hiddenApplicationBar;
		private readonly PhoneApplicationPage mainPage;
		private Accelerometer accelerometer;
		private readonly List<Popup> swipePopups = new List<Popup>();
		
		
		public MMOverlayView(PhoneApplicationPage mp)
		{
			InitializeComponent();
			
			this.mainPage = mp;
			
			// The handler is stored so the same delegate can be removed on close; both close paths
			// unsubscribe it.
			this.mainPage.BackKeyPress += this.backKeyPressHandler = 
				new EventHandler<System.ComponentModel.CancelEventArgs>(this.OverlayView_OnBackKeyPress);
			
			// If the system application bar (for the clock) is visible, MMOverlay needs to offset its contents.
			Thickness margin = this.MMOverlayViewBrowser.Margin;
            // Shifts the browser down 32 pixels and shrinks it by the same amount so its bottom
            // edge stays put under the tray.
            if (Microsoft.Phone.Shell.SystemTray.IsVisible){
                margin.Top += 32;
				this.MMOverlayViewBrowser.Height -= 32; 
			}
			this.MMOverlayViewBrowser.Margin = margin;
			
			// If there is an application bar and it is visible, it needs to be hidden before the MMOverlay.
			// This is due to a bug where it will paint the ApplicationBar as invisible, but touches will bring it into view.
			if (mp.ApplicationBar != null && mp.ApplicationBar.IsVisible) {
				// Remembered only if it was visible, so closing restores exactly what was hidden.
				hiddenApplicationBar = mp.ApplicationBar;
				hiddenApplicationBar.IsVisible = false;
			}
			
			
		}
		
		
		private void Accelerometer_ReadingChanged(object sender, AccelerometerReadingEventArgs e)
		{
			string s = e.ToString();
			
			// Readings come on the sensor's thread, so the browser is called on the UI thread.
			Dispatcher.BeginInvoke(() => {
				try {
					// Script errors, such as a page lacking the callback, are logged and swallowed so
					// sensor events keep flowing.
					this.MMOverlayViewBrowser.InvokeScript("accelerometerCallback",s);
				} catch (Exception ex) {
					System.Diagnostics.Debug.WriteLine(ex.Message);
				}
			});
		}
		
		private void alert(string s)
		{
			if (debugMode)
			{
				DateTime dt = DateTime.Now; 
				System.Diagnostics.Debug.WriteLine("[" + dt.ToShortDateString() + "_" + dt.ToLongTimeString() + "] " + s);
			}
		}
		
		
		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			this.OverlayPopup.IsOpen = false;
			
			// Restore it if it was visible.
			if (hiddenApplicationBar != null) {
				hiddenApplicationBar.IsVisible = true;
			}
			
			
			// Unsubscribe from any BackKeyPress events that we are subscribed to.
			this.mainPage.BackKeyPress -= this.backKeyPressHandler;
		}
		
		
		private void MMOverlayView_Navigating(object sender, 
			Microsoft.Phone.Controls.NavigatingEventArgs e)
		{
			alert("Contoso Ads: Overlay navigating to: " + e.Uri);
			
			// A missing or relative address is neither a video nor a marketplace link; the browser
			// loads it.
			if (e.Uri == null || !e.Uri.IsAbsoluteUri){
				return;
			}
			
			// Video links go to the media player and the browser's own navigation is cancelled.
			if (e.Uri.AbsolutePath.EndsWith(".wmv") || e.Uri.AbsolutePath.EndsWith(".mp4")){
				alert("Contoso Ads: Movie File, from the overlay");

				// Evaluated after e.Uri has already been dereferenced above, so it never changes
				// the outcome.
				if (e.Uri!= null){
                    MediaPlayerLauncher task = new MediaPlayerLauncher();
					task.Media = new Uri(e.Uri.ToString(), UriKind.Absolute);
                    task.Show();
                }
				e.Cancel = true;
			}
			
			// clickBehavior starts as SHOULD_OVERLAY and is never changed in this class, so this
			// branch does not run here.
			if (clickBehavior == CLICK_TO_MARKETPLACE){
				// Do these two things if we are opening a URL in the InternetExplorer.
				
				WebBrowserTask webBrowserTask = new WebBrowserTask();
                webBrowserTask.URL = System.Uri.EscapeDataString(e.Uri.ToString());
                webBrowserTask.Show();
                e.Cancel = true;
            }
			
			// Handle marketplace redirect links.
			//
			// Extract a scheme of "file://" or "about:blank", host, and AbsolutePath
			String uriString = e.Uri.Scheme + "://" + e.Uri.Host + e.Uri.AbsolutePath;
			
			// Look for the first part of the URL and a "&id" query:
			if (uriString.Equals("http://social.zune.net/redirect") && e.Uri.Query.Contains("&id")
				&& e.Uri.Query.Length >= 18)
			{
				MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
 				// Drops the first 18 query characters and passes the rest as the content
 				// identifier; the length check above keeps Remove in range, so a query of exactly
 				// 18 characters yields an empty identifier.
 				marketplaceDetailTask.ContentIdentifier = e.Uri.Query.Remove(0,18);
                marketplaceDetailTask.Show();
			}						      	                                                       
		}
		
		
		
		private void MMOverlayViewBrowser_Navigated(object sender, 
			System.Windows.Navigation.NavigationEventArgs e)
		{
		}
		
		
		
		private void MMOverlayViewBrowser_ScriptNotify(object sender, 
			Microsoft.Phone.Controls.NotifyEventArgs e)
		{
			alert("Contoso Ads: Overlay Script Notify: " + e.Value);
			
			// This first if/then is for the EndScreenManager.page(notifyString) to notify us to create
			// the correct rectangles for touch events a.k.a. swipe actions.
			
			// notifyString = "CreateSwipeRectangle:" + posterURL + strX + "," + strY + "," + strW + "," + strH;
			string SWIPE_RECTANGLE = "CreateSwipeRectangle:";
			if (e.Value.StartsWith(SWIPE_RECTANGLE)) {
				
				string[] rest = e.Value.Substring(SWIPE_RECTANGLE.Length).Split(',');
				int x, y, width, height;
				// rest[0] is the poster URL and rest[1..4] are x, y, w, h, so at least five fields
				// are needed; a bad number or a negative size drops the whole request instead of
				// throwing.
				if (rest.Length < 5
					|| !int.TryParse(rest[1], out x)
					|| !int.TryParse(rest[2], out y)
					|| !int.TryParse(rest[3], out width)
					|| !int.TryParse(rest[4], out height)
					|| width < 0 || height < 0) {
					alert("Contoso Ads: Malformed CreateSwipeRectangle notification");
					return;
				}
				// The script's y is shifted down 180 pixels before the popup is placed, so y=100
				// puts the rectangle at 280.
				y += 180; // Another hack for rectangle placements. 

				
				// Create Our Popup
				Popup popup = new Popup();
				popup.HorizontalOffset = x;
				popup.VerticalOffset = y;
				popup.Width = width;
				popup.Height = height;
				
				// Create Our Rectangle
				Rectangle gray = new Rectangle();
				gray.Width = width;
				gray.Height = height;
		        // Set a border so we can see it, and set the content.
		        SolidColorBrush fillBrush;
				fillBrush = new SolidColorBrush(Colors.Gray);
 				// Nearly transparent so the page stays visible, but the rectangle keeps a fill and
 				// still receives manipulation events.
 				fillBrush.Opacity = 0.01;
		        gray.Fill = fillBrush;

				// Create Our Event Handlers
				gray.ManipulationStarted += 
						new EventHandler<ManipulationStartedEventArgs>(rectBlue_ManipulationStarted);
				gray.ManipulationDelta += 
						new EventHandler<ManipulationDeltaEventArgs>(rectBlue_ManipulationDelta);
				gray.ManipulationCompleted += 
						new EventHandler<ManipulationCompletedEventArgs>(rectBlue_ManipulationCompleted);
		        
				// Add Rectangle to popup, set it visible
				popup.Child = gray;
				// Each notification opens a new popup; it is kept so that it closes with the overlay.
				swipePopups.Add(popup);
				popup.IsOpen = true;

				
			} // END THE "CreateSwipeRectangle" ScriptNotify.
			
			if (e.Value == "shouldCloseOverlay"){
				// Reuses the close-button path; the null event args are not read there.
				CloseButton_Click(this, null);
			}
			
			if (e.Value == "shouldAccelerate"){
				// Each "shouldAccelerate" stops the sensor made before and makes a new one, so
				// "stopAccelerometer" stops the only one running.
				if (accelerometer != null){
					accelerometer.Stop();
				}
				accelerometer = new  Microsoft.Devices.Sensors.Accelerometer();
				accelerometer.ReadingChanged += 
					new EventHandler<AccelerometerReadingEventArgs>(Accelerometer_ReadingChanged);
				accelerometer.Start();
			}
			
			if (e.Value == "stopAccelerometer"){
				// A stop request before any start is ignored.
				if (accelerometer != null){
					accelerometer.Stop();
				}
			}
			
			if(e.Value.StartsWith("shouldOpenMarketplace") && e.Value.Length >= 22){
				// Drops the first 22 characters, the 21-character command name plus one separator,
				// so "shouldOpenMarketplace:abc" yields "abc"; the length check keeps Remove from
				// throwing.
				string marketplaceURL = e.Value.Remove(0,22);
				WebBrowserTask webBrowserTask = new WebBrowserTask();
				webBrowserTask.URL = System.Uri.EscapeDataString(marketplaceURL);
                webBrowserTask.Show();
			}
			
			
		}
		
		
		private void OverlayPopup_Closed(object sender, EventArgs e)
		{
			// Whichever way the overlay closes, the ad's sensor and swipe rectangles go with it.
			if (accelerometer != null){
				accelerometer.Stop();
			}
			foreach (Popup swipePopup in swipePopups){
				swipePopup.IsOpen = false;
			}
		}
		
		
		private void OverlayPopup_Opened(object sender, EventArgs e)
		{
		}
		
		
		public void OverlayView_OnBackKeyPress(object sender, System.ComponentModel.CancelEventArgs e){
			System.Diagnostics.Debug.WriteLine("OverlayView_OnBackKeyPress");
			// Same cleanup as the close button; the steps must stay in step with it.
			OverlayPopup.IsOpen = false;
			
			// Restore it if it was visible.
			if (hiddenApplicationBar != null) {
				hiddenApplicationBar.IsVisible = true;
			}
			
			
			// Unsubscribe from any BackKeyPress events that we are subscribed to.
			this.mainPage.BackKeyPress -= this.backKeyPressHandler;
			
			
			// The back key only closes the overlay; the page does not navigate back.
			e.Cancel = true;
		}
		
		
		
		private void rectBlue_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
		{
			// type=touchend;pageX=200;pageY=200;
			string message = "type=touchend&pageX=" + e.ManipulationOrigin.X + "&pageY=" + e.ManipulationOrigin.Y;
			
			try {
				// Coordinates come from ManipulationOrigin, which is relative to the rectangle,
				// not the page.
				this.MMOverlayViewBrowser.InvokeScript("touchWrapper", message);
			} catch (Exception ex) {
				System.Diagnostics.Debug.WriteLine(ex.Message);
			}
		}
		
		private void rectBlue_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			// type=touchmove;pageX=200;pageY=200;
			string message = "type=touchmove&pageX=" + e.ManipulationOrigin.X + "&pageY=" + e.ManipulationOrigin.Y;
			
			try {
				this.MMOverlayViewBrowser.InvokeScript("touchWrapper", message);
			} catch (Exception ex) {
				System.Diagnostics.Debug.WriteLine(ex.Message);
			}
		}
		
		private void rectBlue_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
		{
			// type=touchstart;pageX=200;pageY=200;
			string message = "type=touchstart&pageX=" + e.ManipulationOrigin.X + "&pageY=" + e.ManipulationOrigin.Y;
			
			try{
				this.MMOverlayViewBrowser.InvokeScript("touchWrapper", message);
			} catch (Exception ex) {
				System.Diagnostics.Debug.WriteLine(ex.Message);
			}
		}
	}
}
