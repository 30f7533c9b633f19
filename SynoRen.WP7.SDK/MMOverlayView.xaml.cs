using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Devices;
using Microsoft.Devices.Sensors;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SynoRen.WP7.SDK.Bridge;
namespace SynoRen.WP7.SDK
{
    // /// This class handles the display and logic of the ad overlay views.
    internal partial class MMOverlayView : UserControl
    {
        // /// The current overlay being displayed or null if no overlays are visible.
        internal static MMOverlayView CurrentOverlay { get; set; }

        // /// Stack of URLs so back button can remain functional.
        private Stack<Uri> historyStack = new Stack<Uri>();

        /// <summary>
        /// Only navigations whose URL matches this pattern go to the redirect worker; every other
        /// URL loads in the browser without it.
        /// </summary>
        private const string MillennialUrlPattern = "(http|https):\\/\\/.*(ads.example|adnetwork.example)";

        /// <summary>
        /// Script command prefix for positioning the swipe rectangle. The text after it is
        /// "id,left,top,width,height".
        /// </summary>
        private const string SWIPE_RECTANGLE = "CreateSwipeRectangle:";

        // /// Acceleration threshold to prevent multiple calls.
        private const Int64 ACCELERATE_INTERVAL = 200;

        // /// Shake thresholds.
        private const Double SHAKE_THRESHOLD = 0.7;

        /// <summary>
        /// Number of counted over-threshold readings that must come before a reading fires
        /// didShake.
        /// </summary>
        private const Int32 SHAKE_COUNT = 3;

        /// <summary>
        /// Milliseconds allowed between counted readings. A longer gap restarts the count at 1.
        /// </summary>
        private const Int64 SHAKE_INTERVAL = 1200;

        // /// Longest vibration, in milliseconds, that the phone's VibrateController accepts.
        private const Int32 MAX_VIBRATE_DURATION = 5000;

        internal string adType;

        // /// Accelerometer used for when an ad has requested it, resulting in an "Accelerate" JavaScript call.
        private Accelerometer accelerometer;

        // /// The parent page of the overlay.
        /// A reference to the main page is required as the "Back" key press handler must added via code rather than
        // /// through ApplicationBar actions lists as only application level events may be handled in the XAML.
        private PhoneApplicationPage mainPage;

        /// <summary>
        /// Read in the constructor for bar state, in Open for the transition, and on each page load
        /// for the accelerometer.
        /// </summary>
        private MMAdView.AdSettings adSettings;

        // /// Back key press handler.
        /// This is a class member rather than a local variable and must added via the mainPage object as the "Back" key
        // /// press handler must added via code rather than through ApplicationBar actions lists as only application level 
        // /// events may be handled in the XAML. The OverlayView's back key press handler is registered so the form can 
        // /// handle special cases that may come up should the the ad contain redirects.
        private EventHandler<CancelEventArgs> backKeyPressHandler;

        // /// Application bar used when the MMOverlayView is invoked from an MMInlineAdView.
        /// This may be null if the Silverlight PhoneApplicationPage doesn't have an application bar or the inline ad is not on the phone application's
        // /// root page (i.e. PhoneApplicationPage).  Note that nested phone navigation pages are not properly suported by this SDK at this moment.  The PhoneApplicationPage
        // /// should be the initial page of the application (in the MainPage.xaml file).
        private IApplicationBar hiddenApplicationBar;

        /// <summary>
        /// Built in overlay mode. It receives only navigations that match the ad URL pattern.
        /// </summary>
        private NavigateRedirectsWorker navigateRedirectsWorker;

        // /// Last accelerometer timestamp.
        private Int64 lastTimestamp;

        /// <summary>
        /// Time of the last counted shake reading. It is set to 0 after a shake fires, so the next
        /// strong reading always starts a new sequence.
        /// </summary>
        private Int64 shakeTimestamp;

        // /// Last Accelerometer values.
        private Double lastX;

        private Double lastY;

        private Double lastZ;

        /// <summary>
        /// Counted readings in the current shake sequence. It is reset to 0 when didShake is sent.
        /// </summary>
        private Int32 shakeCount;

        // /// Initializes a new MMOverlayView instance.
        internal MMOverlayView(PhoneApplicationPage mp, MMAdView.AdSettings adSettings)
        {

            // / Required to initialize variables
            this.InitializeComponent();

            // Main phone applicaiton page where the overlay needs to be opened
            this.mainPage = mp;
            // Kept for Open and LoadCompleted, which read it after construction.
            this.adSettings = adSettings;

            // Add the Back key pressed event handler to the mainPage and keep track of event handler so it can removed
            // when the overlay closes.  The event should be removed when the overlay is show over a MMInlineAdView so it doesn't
            // accidently close the overlay when the wrong form is active.
            this.mainPage.BackKeyPress += (this.backKeyPressHandler = new EventHandler<CancelEventArgs>(this.OverlayView_OnBackKeyPress));

            // Add a handler to close/open events so we can track which overlay view is currently shown.   Only
            // one MMOverlayView may be shown at a time.
            OverlayPopup.Closed += new EventHandler(Overlay_Closed);
            // Opened and Closed keep CurrentOverlay in step with the popup, so the static
            // Show/Hide methods act on the visible overlay.
            OverlayPopup.Opened += new EventHandler(Overlay_Opened);

            // Try setting the IsGeolocationEnabled property to TRUE on the WebBrowser control if the property exists.
            PropertyInfo geolocationProperty = MMOverlayViewBrowser.GetType().GetProperty("IsGeolocationEnabled");
            // The property is looked up by reflection and set only when this runtime's WebBrowser
            // has it.
            if (geolocationProperty != null)
                geolocationProperty.SetValue(MMOverlayViewBrowser, true, null);

            // Shift the overlay down and reduce the size of the form if the system tray is visible
            if(SystemTray.IsVisible){
                // 32 pixels clears the system tray. For example, the 800 pixel layout becomes 768
                // high, starting at offset 32.
                OverlayPopup.VerticalOffset += 32;      
                LayoutRoot.Height -= 32;                    
            }

            // Check to see if the phone applicaiton has an applicaiton bar
            if(mainPage.ApplicationBar != null && mainPage.ApplicationBar.IsVisible){
                // Turn off the application bar
                this.hiddenApplicationBar = mainPage.ApplicationBar;
                // The bar is only hidden here. Close makes it visible again.
                this.hiddenApplicationBar.IsVisible = false;
            }

            // Get title from ad if available
            this.titleTextBlock.Text = adSettings.overlayTitle;

            if (adSettings.shouldShowTitlebar)
                this.titleBar.Visibility = Visibility.Visible;
            else
                this.titleBar.Visibility = Visibility.Collapsed;

            if (adSettings.shouldShowBottomBar)
                this.bottomBar.Visibility = Visibility.Visible;
            else
                this.bottomBar.Visibility = Visibility.Collapsed;

            // Determine if back button should be disabled
            if(!adSettings.shouldEnableBottomBar){
                closeButton.IsEnabled = false;
                closeButton.Opacity = 0.5;
            }

            // The worker is created last, after the browser control exists from
            // InitializeComponent.
            this.navigateRedirectsWorker = new NavigateRedirectsWorker(NavigateRedirectsWorker.Mode.Overlay, null, this.MMOverlayViewBrowser);
            // A page that navigates to a bridge URL is served as one that notifies it.
            this.MMOverlayViewBrowser.Navigating += MMCommand.WebBrowserNavigating;

        }

        // /// Hides the current overlay view, if one is shown.
        internal static void HideCurrentOverlay() {
            if (MMOverlayView.CurrentOverlay != null) {
                // 480 is the full layout width, so the popup moves off screen while staying open.
                // CurrentOverlay is left unchanged.
                MMOverlayView.CurrentOverlay.OverlayPopup.HorizontalOffset = 480;
            }
        }

        // /// Shows the current overlay view if one is hidden.
        internal static void ShowCurrentOverlay() {
            if (MMOverlayView.CurrentOverlay != null) {
                // Offset 0 returns a popup hidden by HideCurrentOverlay to its place.
                MMOverlayView.CurrentOverlay.OverlayPopup.HorizontalOffset = 0;
            }
        }

        // /// Starts the overlay.
        internal void Open() {
            // overlayTransition must not be null, since Equals is called on it. An unknown name
            // falls through to the page-turn animation, and "none" opens with no animation.
            if (adSettings.overlayTransition.Equals("bottomtotop")) {
                Storyboard bottomTopAnimation = new Storyboard();
                DoubleAnimation bottomTopTranslation = new DoubleAnimation();
                bottomTopTranslation.From = 800;
                // The target is the current VerticalOffset, so the 32 pixel tray shift from the
                // constructor is kept at the end of the slide.
                bottomTopTranslation.To = OverlayPopup.VerticalOffset;
                // transitionTime is in milliseconds.
                bottomTopTranslation.Duration = new Duration(TimeSpan.FromMilliseconds(adSettings.transitionTime));
                Storyboard.SetTarget(bottomTopTranslation, OverlayPopup);
                Storyboard.SetTargetProperty(bottomTopTranslation, new PropertyPath("VerticalOffset"));
                bottomTopAnimation.Children.Add(bottomTopTranslation);
                bottomTopAnimation.Begin();
            }else if (adSettings.overlayTransition.Equals("toptobottom")) {
                Storyboard topBottomAnimation = new Storyboard();
                DoubleAnimation topBottomTranslation = new DoubleAnimation();
                topBottomTranslation.From = -800;
                topBottomTranslation.To = OverlayPopup.VerticalOffset;
                topBottomTranslation.Duration = new Duration(TimeSpan.FromMilliseconds(adSettings.transitionTime));
                Storyboard.SetTarget(topBottomTranslation, OverlayPopup);
                Storyboard.SetTargetProperty(topBottomTranslation, new PropertyPath("VerticalOffset"));
                topBottomAnimation.Children.Add(topBottomTranslation);
                topBottomAnimation.Begin();
            }else if (adSettings.overlayTransition.Equals("explode")) {
                Storyboard explodeAnimation = new Storyboard();
                DoubleAnimation explodeTranslation = new DoubleAnimation();
                explodeTranslation.From = 0;
                explodeTranslation.To = 1;
                explodeTranslation.Duration = new Duration(TimeSpan.FromMilliseconds(adSettings.transitionTime));
                // Scaling is centred, so the page grows from the middle rather than the top edge.
                LayoutRoot.RenderTransformOrigin = new Point(.5, .5);
                Storyboard.SetTarget(explodeTranslation, LayoutRoot);
                Storyboard.SetTargetProperty(explodeTranslation, new PropertyPath("(UIElement.RenderTransform).(CompositeTransform.ScaleY)"));
                explodeAnimation.Children.Add(explodeTranslation);
                explodeAnimation.Begin();
            }else if(!adSettings.overlayTransition.Equals("none"))
                this.PageTurnLeftToRightAnimation.Begin();
            
            
            // The popup opens after the animation has begun. Opening raises Opened, which makes
            // this the current overlay.
            OverlayPopup.IsOpen = true;
        }

        // /// Closes the overlay, releasing the form's Popup object.
        private void Close() {
            // Closing raises Closed, which clears CurrentOverlay.
            this.OverlayPopup.IsOpen = false;
            if (this.hiddenApplicationBar != null)
                this.hiddenApplicationBar.IsVisible = true;


            // Do additional cleanup which consists of removing the event handlers
            // for the back button and stopping the accelerometer the ad asked for.
            mainPage.BackKeyPress -= backKeyPressHandler;
            if (this.accelerometer != null)
                this.accelerometer.Stop();
        }

        // /// Overlay opened event handler.
        private void Overlay_Opened(object sender, EventArgs e) {
            MMOverlayView.CurrentOverlay = this;
        }

        // /// Overlay closed event handler.
        private void Overlay_Closed(object sender, EventArgs e) {
            MMOverlayView.CurrentOverlay = null;
        }

        // /// Event handler for the back button.
        private void BackButton_Click(object sender, RoutedEventArgs e){
            // Navigated pushes every loaded page, the current one included. So the current page is
            // dropped, and the previous one is popped because navigating to it pushes it again.
            // For example, [A, B] becomes [] before Navigate(A), then [A].
            if (this.historyStack.Count > 1) {
                this.historyStack.Pop();
                this.MMOverlayViewBrowser.Navigate(this.historyStack.Pop());
            }
        }

        // /// Event handler for the forward button.
        private void ForwardButton_Click(object sender, RoutedEventArgs e){
        }

        // /// Event handle for the close button.
        internal void CloseButton_Click(object sender, RoutedEventArgs e){
            // The close button may be disabled by ad settings or by a script command. It is
            // checked here so a disabled button never closes the overlay.
            if (!this.closeButton.IsEnabled)
                return;
            this.Close();
        }

        // /// Event handler for "Back" key press (on phone).  Navigates back in the overlay's history, or closes the overlay
        // /// when there is no earlier page.
        internal void OverlayView_OnBackKeyPress(object sender, CancelEventArgs e){
            // The progress bar is cleared first, since a navigation that was in progress may never
            // complete.
            this.BarLoading.IsIndeterminate = false;
            this.BarLoading.Visibility = Visibility.Collapsed;
            
            // The same double pop as the back button, so history stays one entry per page.
            if (this.historyStack.Count > 1) {
                this.historyStack.Pop();
                this.MMOverlayViewBrowser.Navigate(this.historyStack.Pop());
            }else{
                // With one page or none left, the back key closes the overlay instead of leaving
                // the app's page.
                Close();
            }
            
            
            // Set to cancel since the OverlayViewForm will handles the event.
            e.Cancel = true;
        }

        // /// Event handler for the web browser event called when the browser is navigating to a new URI.  This could be the result of
        // /// the user clicking a link that will navigate to a new URI.
        private void MMOverlayViewBrowser_Navigating(object sender, NavigatingEventArgs e){
            TORDEVAN.Debug.WriteLine("SynoRen: Overlay navigating to: " + e.Uri);
            this.BarLoading.IsIndeterminate = true;
            this.BarLoading.Visibility = Visibility.Visible;

            // javascript: URIs, navigations already cancelled, and URLs that do not match the
            // pattern are left to the browser.
            if (e.Uri.Scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase) || e.Cancel || !Regex.IsMatch(e.Uri.ToString(), MillennialUrlPattern))
                return;

            this.navigateRedirectsWorker.WebBrowserNavigating(sender, e);

        }

        // /// This handler is called when a touch event appears on our swipe rectangle.   Because the webbrowser control has a bug where it doesn't receive
        // /// manipulation events if they occur over the browser's control area, we need transparent rectangle on which the manipulation events will
        // /// fire.   We then let the ad know that a swipe occured and pass the coordinates within the rectangle the finger touched.
        private void rectBlue_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Touch data is sent to the page's touchWrapper as a query-like string. Script errors
            // are only logged, so a page without the function does not break touch handling.
            string newValue = "type=touchstart&pageX=" + e.ManipulationOrigin.X.ToString() + "&pageY=" + e.ManipulationOrigin.Y.ToString();
          
            try
            {
                
                this.MMOverlayViewBrowser.InvokeScript("touchWrapper", new string[] { newValue });
                TORDEVAN.Debug.WriteLine(newValue);

            }
            catch (Exception ex)
            {
                TORDEVAN.Info.WriteLine(ex.Message);
            }
        }

        // /// This handler is called when a touch event is processed on the the MMOverlayViewBrowser's area
        private void rectBlue_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            string newValue = "type=touchmove&pageX=" + e.ManipulationOrigin.X.ToString() + "&pageY=" + e.ManipulationOrigin.Y.ToString();

            try
            {

                this.MMOverlayViewBrowser.InvokeScript("touchWrapper", new string[] { newValue });
                TORDEVAN.Debug.WriteLine(newValue);

            }
            catch (Exception ex)
            {
                TORDEVAN.Info.WriteLine(ex.Message);
            }
        }

        // /// This handler is called when a touch event is completed on the the MMOverlayViewBrowser's area
        private void rectBlue_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            string newValue = "type=touchend&pageX=" + e.ManipulationOrigin.X.ToString() + "&pageY=" + e.ManipulationOrigin.Y.ToString();

            try
            {

                this.MMOverlayViewBrowser.InvokeScript("touchWrapper", new string[] { newValue });
                TORDEVAN.Debug.WriteLine(newValue);

            }
            catch (Exception ex)
            {
                TORDEVAN.Info.WriteLine(ex.Message);
            }
        }


        // /// Event handler for Javascript messages via javascript callout.
        private void MMOverlayViewBrowser_ScriptNotify(object sender, NotifyEventArgs e){  
            TORDEVAN.Debug.WriteLine("SynoRen: Overlay Script Notify: "+e.Value);


            // Order matters. Any value that starts with "http" is run as a command before any
            // prefix below is checked.
            if(e.Value.StartsWith("http")){
                MMCommand.RunCommand(this.MMOverlayViewBrowser, e.Value);
            }else if(e.Value.StartsWith(SWIPE_RECTANGLE)){
                // Update the rectangle position. The rectangle is an empty spot over the web browser that listens for touch
                // events because the browser doesn't receive manipulation events itself.
                String[] parts = e.Value.Substring(SWIPE_RECTANGLE.Length).Split(',');
                // Fewer than five fields means the message is ignored, and the rectangle keeps its
                // last position and visibility.
                if (parts.Length < 5)
                    return;
                int left;
                int top;
                int width;
                int height;
                // Any field that does not parse, or a negative size, rejects the whole message, so
                // Width and Height never get a negative value.
                if (!Int32.TryParse(parts[1], out left) || !Int32.TryParse(parts[2], out top)
                    || !Int32.TryParse(parts[3], out width) || !Int32.TryParse(parts[4], out height)
                    || width < 0 || height < 0)
                    return;

                this.SwipeRectangle.Width = width;
                this.SwipeRectangle.Height = height;
                Canvas.SetLeft(this.SwipeRectangle, left);
                Canvas.SetTop(this.SwipeRectangle, top);

                // The rectangle is hidden by default
                this.SwipeRectangle.Visibility = Visibility.Visible;


                return;
            }else if(e.Value.StartsWith("shouldCloseOverlay")){
                // Closing is deferred through the dispatcher so it runs after this script callback
                // returns.
                this.Dispatcher.BeginInvoke(this.Close);
            }else if(e.Value.StartsWith("shouldShowBottomBar")){
                // The prefix is 19 characters, and one separator character is skipped, so
                // "shouldShowBottomBar=false" gives "false". A bare prefix or an empty value shows
                // the bar, and any other value hides it.
                String newValue = e.Value.Length > 19 ? e.Value.Remove(0, 20)
             : "true";
                if (newValue == "true" || newValue.Length == 0)
                    this.bottomBar.Visibility = Visibility.Visible;
                 else
                    this.bottomBar.Visibility = Visibility.Collapsed;
                      
            }else if(e.Value.StartsWith("shouldEnableBottomBar")){
                // The prefix is 21 characters and is parsed the same way. A bare prefix enables
                // the close button.
                String newValue = e.Value.Length > 21 ? e.Value.Remove(0, 22)
             : "true";
                if (newValue == "true" || newValue.Length == 0){
                    this.closeButton.IsEnabled = true;
                    this.closeButton.Opacity = 1;
                } else {
                    this.closeButton.IsEnabled = false;
                    this.closeButton.Opacity = 0.5;
                }
            }else if(e.Value.StartsWith("shouldShowTitlebar")){
                // The prefix is 18 characters and is parsed the same way as the bottom bar
                // commands.
                String newValue = e.Value.Length > 18 ? e.Value.Remove(0, 19)
            : "true";
                if (newValue == "true" || newValue.Length == 0)
                    this.titleBar.Visibility = Visibility.Visible;
                else
                    this.titleBar.Visibility = Visibility.Collapsed;              
            }else if(e.Value.StartsWith("overlayTitle")){
                // The prefix is 12 characters, and the title starts after one separator. A bare
                // prefix clears the title.
                this.titleTextBlock.Text = e.Value.Length > 12 ? e.Value.Remove(0, 13) : String.Empty;
                return;
            }else if(e.Value.StartsWith("shouldVibrate")){
                // The prefix is 13 characters. Values that are empty, not numbers, or negative are
                // ignored.
                String newValue = e.Value.Length > 13 ? e.Value.Remove(0, 14) : String.Empty;
                int duration;
                if (!Int32.TryParse(newValue, out duration) || duration < 0)
                    return;
                // For example, a request of 9000 ms vibrates for 5000 ms.
                duration = Math.Min(duration, MAX_VIBRATE_DURATION);
                this.Dispatcher.BeginInvoke(delegate {
                    VibrateController.Default.Start(new TimeSpan(0, 0, 0, 0, duration));
                });
            }
        }

        private void MMOverlayViewBrowser_Navigated(object sender, NavigationEventArgs e){
            // Every completed navigation is pushed, including pages reached by going back. The
            // back handlers depend on this.
            this.historyStack.Push(e.Uri);
        }


        private void MMOverlayViewBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            this.BarLoading.IsIndeterminate = false;
            this.BarLoading.Visibility = Visibility.Collapsed;

            // The loading panel stays while the redirect worker is still following redirects, so
            // intermediate pages stay hidden.
            if(!navigateRedirectsWorker.redirecting)
                this.MMOverlayLoading.Visibility = Visibility.Collapsed;

            // The accelerometer is started only when the ad asked for it, and only once per
            // overlay.
            if(!adSettings.shouldAccelerate)
                return;

            // Create and start the accelerometer the first time it is needed.
            if(this.accelerometer == null){
                this.accelerometer = new Accelerometer();
                this.accelerometer.ReadingChanged += new EventHandler<AccelerometerReadingEventArgs>(Accelerometer_ReadingChanged);
                this.accelerometer.Start();

            }

        }

        // /// Reading acceleration handler.
        private void Accelerometer_ReadingChanged(object sender, AccelerometerReadingEventArgs e)
        {
            // Readings closer together than ACCELERATE_INTERVAL ms are ignored completely, and the
            // stored last values are not updated either.
            Int64 currentTimestamp = TORDEVAN.CurrentTimeMillis();

            // Only process values every ACCELERATION_INTERVAL (200)
            if(this.lastTimestamp == 0 || currentTimestamp >= this.lastTimestamp + ACCELERATE_INTERVAL)
            {
            // The finally block records this reading even when shake handling throws, so the next
            // delta is measured against it.
            try {
                try {
                    
                    // Send accelerate event, interacting with the COM thread.   Exceptions that occur are handled defensively in the JavaScript
                    // from the page calls.
                    this.Dispatcher.BeginInvoke(delegate {
                        
                        try{
                            this.MMOverlayViewBrowser.InvokeScript("didAccelerate",new string[] {e.X.ToString(), e.Y.ToString(), e.Z.ToString()});
                        }catch(Exception){
                            // Don't print
                        }
                    });

                    // Don't do any shake detection if they are equal to zero (just initalized)
                    if(this.lastTimestamp > 0)
                    {

                        // Compute the 3D vector to find shake force.
                        Double force = (Math.Abs(e.X - this.lastX) + Math.Abs(e.Y - this.lastY) + Math.Abs(e.Z - this.lastZ)) / 3.0f;

                        // If a shake is deemed to have occured...
                        if(force > SHAKE_THRESHOLD)
                        {
                            // For example, deltas of 0.9, 0.6 and 0.9 give a force of 0.8, which
                            // is over the threshold of 0.7.
                            if((currentTimestamp - this.shakeTimestamp) > SHAKE_INTERVAL)
                            {
                                // Enough time has passed since the last shake to reset this as as the first shake
                                shakeCount = 1;
                                this.shakeTimestamp = currentTimestamp;
                            }
                            else if(this.shakeCount >= SHAKE_COUNT)
                            {
                                // Shake! Notify the page.   Exceptions that occur are handled defensively in the JavaScript
                                // from the page calls
                                this.Dispatcher.BeginInvoke(delegate {
                                    
                                   
                                    try{
                                        this.MMOverlayViewBrowser.InvokeScript("didShake",new string[]{force.ToString()});
                                    }catch(Exception){
                                        // Don't print
                                    }
                                    
                                });

                                // After a shake fires, both the count and the timestamp are
                                // zeroed, so the next strong reading starts a new count.
                                TORDEVAN.Debug.WriteLine("Shake! "+force.ToString());
                                this.shakeCount = 0;
                                this.shakeTimestamp = 0;
                            }
                            else
                            {
                                // The count only grows while readings come within SHAKE_INTERVAL
                                // of each other.
                                this.shakeCount++;
                                this.shakeTimestamp = currentTimestamp;
                            }
                        }
                    }
                } catch(Exception ex) {
                    // Defensive to keep from blowing up entire application
                    TORDEVAN.Info.WriteLine(ex.Message);
                }
            } finally {
                this.lastTimestamp = currentTimestamp;
                this.lastX = e.X;
                this.lastY = e.Y;
                this.lastZ = e.Z;
            }
            }
        }
    }
}
