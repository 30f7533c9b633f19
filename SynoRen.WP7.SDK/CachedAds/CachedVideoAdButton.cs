namespace SynoRen.WP7.SDK.CachedAds {
#if !MMLIBRARY
using static TORDEVAN;
#endif
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.Serialization;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// 
/// Data contract and logic for deserializing and displaying the AS3 API cached ad Button object
/// 
[DataContract]
class CachedVideoAdButton {

    #region Item Data Elements

    /// 
    /// Image - Required
    /// The image URL
    /// 
    [DataMember(Name = "image")]
    internal string Image { get; set; }

    /// 
    /// ContentLength
    /// The size of the payload in bytes. Can be used to optimize ad download order if multiple assets need to be downloaded. 
    /// Optional field; defaults to null if not present
    /// 
    [DataMember(Name = "contentLength")]
    internal int? ContentLength { get; set; }

    /// 
    /// Url - Required
    /// The landing page URL
    /// 
    [DataMember(Name = "url")]
    internal string Url { get; set; }

    /// 
    /// OverlayOrientation
    /// landscape, portrait, both
    /// Optional field; defaults to null if not present
    /// 
    [DataMember(Name = "overlayOrientation")]
    internal string OverlayOrientation { get; set; }

    /// 
    /// Activities
    /// Logging endpoints. List of logging endpoints (URL's) that are pinged when the ad is viewed or clicked. These URL's may contains macros. 
    /// Optional field; defaults to null if not present
    /// 
    [DataMember(Name = "activity")]
    internal string[] Activities { get; set; }

    /// 
    /// LeaveBehind
    /// True if the ad remains on screen after the video ends; false otherwise.
    /// 
    [DataMember(Name = "is_leavebehind")]
    internal bool LeaveBehind { get; set; }

    /// 
    /// X
    /// X-location, 0-1 relative to overlay width (perceived resolution may be lower depending on device)
    /// 
    [DataMember(Name = "x-location")]
    internal float X { get; set; }

    /// 
    /// Y
    /// Y-location, 0-1 relative to overlay height (perceived resolution may be lower depending on device)
    /// 
    [DataMember(Name = "y-location")]
    internal float Y { get; set; }

    /// 
    /// Width
    /// Width in pixels relative to overlay width (perceived resolution may be lower depending on device)
    /// 
    [DataMember(Name = "width")]
    internal int Width { get; set; }

    /// 
    /// Height
    /// Height in pixels relative to overlay height (perceived resolution may be lower depending on device)
    /// 
    [DataMember(Name = "height")]
    internal int Height { get; set; }

    /// 
    /// Component - Required
    /// Button, CenteredButton, LeaveBehind
    /// 
    [DataMember(Name = "component_id")]
    internal string Component { get; set; }


    /// 
    /// AppearanceDelay
    /// Delay in seconds before the button fades in.
    /// 
    [DataMember(Name = "appearanceDelay")]
    internal float AppearanceDelay { get; set; }

    [DataContract]
    internal struct OpacityStruct {
        /// 
        /// Start
        /// Opacity value of the button while it is active.
        /// 
        [DataMember(Name = "start")]
        internal float Start { get; set; }

        /// 
        /// End
        /// Opacity value to which the button is faded out while inactive.
        /// 
        [DataMember(Name = "end")]
        internal float End { get; set; }

        /// 
        /// FadeDuration
        /// Animation duration in seconds
        /// 
        [DataMember(Name = "fadeDuration")]
        internal float FadeDuration { get; set; }
    }

    /// 
    /// Opacity
    /// Start and end values for the button opacity, as well as the duration of the animation.
    /// 
    [DataMember(Name = "opacity")]
    internal OpacityStruct Opacity { get; set; }

    /// 
    /// InactivityTimeout
    /// Delay in seconds before the button is animated from the Start opacity to the End opacity.
    /// 
    [DataMember(Name = "inactivityTimeout")]
    internal float InactivityTimeout { get; set; }
    #endregion

    /// 
    /// Extract the filename from an image URL.  The filename may be encoded after a question mark.
    /// 
    internal string ImageFileName {
        get {
            return Image.Substring(Image.LastIndexOf('/') + 1).Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries)[0];
        }
    }

    private DispatcherTimer fadeTimer;
    private Storyboard fadeStoryBoard;
    private DispatcherTimer fadeOutTimer;
    private Storyboard fadeOutStoryBoard;

    /// 
    /// Create a button object from the cached files
    /// 
    internal Image Button { get; set; }
    internal Image LoadButton(CachedAd ad) {
        Image returnImage = null;
        if(ad == null) {
            return null;
        } else if(Button != null) {
            return Button;
        }
        try {
            using(IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication()) {
                BitmapImage img = new BitmapImage();
                using(IsolatedStorageFileStream stream = isoFile.OpenFile(ad.Directory + "\\" + ImageFileName, FileMode.Open)) {
                    img.SetSource(stream);
                }
                returnImage = new Image();
                returnImage.Source = img;
                Canvas.SetLeft(returnImage, X);
                Canvas.SetTop(returnImage, Y);
                returnImage.Width = Width;
                returnImage.Height = Height;
                returnImage.MouseLeftButtonUp += Click;
            }
        } catch(Exception e) {
            Error.WriteLine("An error occurred while loading the button.", e);
        }
        Button = returnImage;
        return returnImage;
    }

    /// 
    /// Send events to the logging endpoint when the button is clicked.
    /// 
    private void Click(object sender, MouseButtonEventArgs args) {
        if(Activities == null) {
            return;
        }
        for(int i = 0; i < Activities.Length; i++) {
            CachedVideoAdLogEvent.LogEvent(Activities[i]);
        }
    }

    /// 
    /// Stop the fade timers and animations
    /// 
    private void StopFades() {
        if(fadeTimer != null) {
            fadeTimer.Stop();
            fadeTimer = null;
        }
        if(fadeStoryBoard != null) {
            fadeStoryBoard.Stop();
            fadeStoryBoard = null;
        }
        if(fadeOutTimer != null) {
            fadeOutTimer.Stop();
            fadeOutTimer = null;
        }
        if(fadeOutStoryBoard != null) {
            fadeOutStoryBoard.Stop();
            fadeOutStoryBoard = null;
        }
    }

    #region Button Animations

    /// 
    /// When the button fades into view, give it an opportunity to fade out after a delay
    /// 
    private void FadeIn_Completed(object sender, EventArgs args) {
        FadeOutAfterInactivityDelay();
    }

    /// 
    /// Animate the button fading into view at the appointed opacity value
    /// 
    internal void FadeIn() {
        fadeStoryBoard = new Storyboard();
        DoubleAnimation animation = new DoubleAnimation();
        animation.From = Opacity.End;
        animation.To = Opacity.Start;
        animation.Duration = new Duration(TimeSpan.FromSeconds(Opacity.FadeDuration));
        Storyboard.SetTarget(animation, Button);
        Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));
        fadeStoryBoard.Children.Add(animation);
        fadeStoryBoard.Completed += FadeIn_Completed;
        fadeStoryBoard.Begin();
    }

    /// 
    /// Animate the button fading out to better present the ad content while it is inactive.
    /// 
    internal void FadeOut() {
        fadeOutStoryBoard = new Storyboard();
        DoubleAnimation animation = new DoubleAnimation();
        animation.From = Opacity.Start;
        animation.To = Opacity.End;
        animation.Duration = new Duration(TimeSpan.FromSeconds(Opacity.FadeDuration));
        Storyboard.SetTarget(animation, Button);
        Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));
        fadeOutStoryBoard.Children.Add(animation);
        fadeOutStoryBoard.Begin();
    }
    #endregion

    /// 
    /// Make the button visible and fade it in
    /// 
    private void FadeIn_TimerEvent(object sender, EventArgs args) {
        fadeTimer.Stop();
        fadeTimer = null;
        Button.Visibility = Visibility.Visible;
        FadeIn();
    }

    /// 
    /// Based on AppearanceDelay, make the button visible after a delay and fade it into view.
    /// 
    internal void FadeInAfterAppearanceDelay() {
        StopFades();
        if(AppearanceDelay > 0.001) {
            Button.Opacity = Opacity.End;
            Button.Visibility = Visibility.Collapsed;
            fadeTimer = new DispatcherTimer();
            fadeTimer.Interval = TimeSpan.FromSeconds(AppearanceDelay);
            fadeTimer.Tick += FadeIn_TimerEvent;
            fadeTimer.Start();
        } else {
            Button.Opacity = Opacity.Start;
        }
    }

    /// 
    /// Make the button fade out to the inactive opacity value.
    /// 
    private void FadeOut_TimerEvent(object sender, EventArgs args) {
        fadeOutTimer.Stop();
        fadeOutTimer = null;
        FadeOut();
    }

    internal void FadeOutAfterInactivityDelay() {
        if(Button == null || Button.Visibility != Visibility.Visible || InactivityTimeout <= 0.001) {
            return;
        }
        StopFades();
        Button.Opacity = Opacity.Start;
        fadeOutTimer = new DispatcherTimer();
        fadeOutTimer.Interval = TimeSpan.FromSeconds(InactivityTimeout);
        fadeOutTimer.Tick += FadeOut_TimerEvent;
        fadeOutTimer.Start();
    }

    /// 
    /// Show the button at the beginning opacity level and stop all animations and timers.
    /// 
    internal void FadeInWithoutDelay() {
        StopFades();
        Button.Opacity = Opacity.Start;
        Button.Visibility = Visibility.Visible;
    }
}
}
