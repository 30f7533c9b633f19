/*
 * Plays a cached video ad full screen and fires its tracking URLs as playback moves on. Navigating
 * here loads the ad by the query's id, hides the current overlay, opens the video file from
 * isolated storage and puts each loadable button image on the canvas. MediaOpened logs the start
 * URLs and starts a 100 ms timer; each tick logs the timed activities that are due, walking the
 * list with the nextLogEvent index. MediaEnded logs what is still due, opens any completion URL,
 * then either goes back or keeps only the leave-behind buttons. Leaving the page stops playback,
 * logs the end URLs and shows the overlay again.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using SynoRen.WP7.SDK.CachedAds;

namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// Plays a cached video ad (CachedAd.Show navigates here with the ad's id): its video from the
    /// phone store with its buttons over it, firing the ad's tracking as playback goes.
    /// </summary>
    internal partial class CachedVideoPage : PhoneApplicationPage
    {
        private CachedAd ad;
        /// <summary>
        /// Index of the first timed activity not yet logged. It only grows and is never reset, so
        /// each activity is logged at most once per page instance.
        /// </summary>
        private int nextLogEvent;
        private readonly DispatcherTimer positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        public CachedVideoPage()
        {
            InitializeComponent();
            positionTimer.Tick += PositionTimer_Tick;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // An unknown id gives a null ad and sends the user straight back; OnNavigatedFrom then
            // sees the null ad and skips its teardown.
            ad = CachedAd.Load(NavigationContext.QueryString["id"]);
            if (ad == null)
            {
                NavigationService.GoBack();
                return;
            }
            MMOverlayView.HideCurrentOverlay();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                VideoPlayer.SetSource(store.OpenFile(ad.Directory + "\\" + ad.VideoAd.VideoFileName, FileMode.Open));
            foreach (CachedVideoAdButton button in ad.VideoAd.Buttons)
            {
                Image image = button.LoadButton(ad);
                // A button whose image can't be loaded gets no tap handler and no fade-in.
                if (image == null)
                    continue;
                // The URL is read now and captured, so each image's tap opens its own button's
                // URL.
                string url = button.Url;
                image.MouseLeftButtonUp += (sender, args) => OpenUrl(url);
                ButtonCanvas.Children.Add(image);
                button.FadeInAfterAppearanceDelay();
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (ad == null)
                return;
            positionTimer.Stop();
            VideoPlayer.Stop();
            // End URLs are logged on every way out of the page: after playback ends, after a
            // failure, or when the user leaves mid-video.
            LogAll(ad.VideoAd.EndActivity);
            MMOverlayView.ShowCurrentOverlay();
        }

        private static void LogAll(string[] urls)
        {
            if (urls == null)
                return;
            foreach (string url in urls)
                CachedVideoAdLogEvent.LogEvent(url);
        }

        /// <summary>
        /// Opens a landing page the way a banner click without overlay does: the redirects are
        /// followed, a phone link starts its task, anything else opens in the browser.
        /// </summary>
        private static void OpenUrl(string url)
        {
            Uri uri;
            // A null or relative URL is dropped without any message.
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                return;
            NavigateRedirectsWorker worker = new NavigateRedirectsWorker(NavigateRedirectsWorker.Mode.AdClick, null, null);
            worker.done += (sender, args) =>
            {
                // Only a final address that the worker did not handle itself opens in the browser
                // task.
                if (!worker.handled && worker.redirectionUri != null)
                    new WebBrowserTask { URL = Uri.EscapeDataString(worker.redirectionUri.ToString()) }.Show();
            };
            worker.NavigateRedirects(uri);
        }

        private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            LogAll(ad.VideoAd.StartActivity);
            positionTimer.Start();
        }

        /// <summary>
        /// Fires each log event whose time playback has passed, in the order the ad lists them.
        /// </summary>
        private void PositionTimer_Tick(object sender, EventArgs e)
        {
            // With no activities the array is empty and nothing is logged. Example: positions 0,
            // 5000 and 10000 ms, playback at 5200 ms and nextLogEvent 0 log the first two and
            // leave the index at 2. Because the list is taken in order, an activity listed after a
            // later-timed one waits until that one has passed.
            CachedVideoAdLogEvent[] events = ad.VideoAd.Activities ?? new CachedVideoAdLogEvent[0];
            while (nextLogEvent < events.Length && events[nextLogEvent].Position <= VideoPlayer.Position.TotalMilliseconds)
                events[nextLogEvent++].Log();
        }

        private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            // One last pass logs activities whose positions were reached after the previous tick.
            PositionTimer_Tick(sender, e);
            positionTimer.Stop();
            CachedVideoAd.OnCompletionStruct completion = ad.VideoAd.OnCompletion;
            if (!string.IsNullOrEmpty(completion.Url))
                OpenUrl(completion.Url);
            // Unless the ad asks to stay, the page closes, and OnNavigatedFrom logs the end URLs.
            if (!completion.StayInPlayer)
            {
                NavigationService.GoBack();
                return;
            }
            // When staying, leave-behind buttons appear without their delay and the rest are
            // hidden; buttons with no loaded image are skipped.
            foreach (CachedVideoAdButton button in ad.VideoAd.Buttons)
            {
                if (button.Button == null)
                    continue;
                if (button.LeaveBehind)
                    button.FadeInWithoutDelay();
                else
                    button.Button.Visibility = Visibility.Collapsed;
            }
        }

        private void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // After the error URLs are logged, going back also logs the end URLs, because the ad
            // is loaded.
            LogAll(ad.VideoAd.VideoError);
            NavigationService.GoBack();
        }
    }
}
