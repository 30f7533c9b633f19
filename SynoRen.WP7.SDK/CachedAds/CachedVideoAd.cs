using System;
using System.Runtime.Serialization;

namespace SynoRen.WP7.SDK.CachedAds
{
    /// <summary>
    /// Contains information about the video portion of a <see cref="CachedAd"/>.
    /// </summary>
    [DataContract]
    internal class CachedVideoAd
    {
        #region Serialized Members

        /// <summary>
        /// An id for the <see cref="CachedAd"/>. One ad will be returned for each <see cref="MMAdView"/>
        /// that has this particular <see cref="CachedVideoAd.Id"/> value.
        /// </summary>
        [DataMember(Name = "id")]
        internal String Id { get; set; }

        /// <summary>
        /// A hashed string of the <see cref="VideoAd"/>.
        /// </summary>
        [DataMember(Name = "vid")]
        internal string Vid { get; set; }

        /// <summary>
        /// The expiration date and time of the <see cref="CachedAd"/>.
        /// </summary>
        [DataMember(Name = "expiration")]
        internal DateTime Expiration { get; set; }

        /// <summary>
        /// A url to the video portion of the ad.
        /// </summary>
        [DataMember(Name = "content-url")]
        internal String ContentUrl { get; set; }

        /// <summary>
        /// The length of the video's content in bytes.
        /// </summary>
        [DataMember(Name = "contentLength")]
        internal Nullable<int> ContentLength { get; set; }

        /// <summary>
        /// A boolean that tells the player if it should show controls or not.
        /// </summary>
        [DataMember(Name = "showVideoPlayerControls")]
        internal bool ShowControls { get; set; }

        /// <summary>
        /// A struct discribing what to do when the video is finished.
        /// </summary>
        [DataMember(Name = "onCompletion")]
        internal OnCompletionStruct OnCompletion { get; set; }

        /// <summary>
        /// Whether to show any animated countdowns during the video or not.
        /// </summary>
        [DataMember(Name = "showCountdownHUD")]
        internal bool ShowCountdown { get; set; }

        /// <summary>
        /// Tracking event to be fired when the video player is first shown.
        /// </summary>
        [DataMember(Name = "startActivity")]
        internal String[] StartActivity { get; set; }

        /// <summary>
        /// Tracking event to be fired when the video player has been dismissed.
        /// </summary>
        [DataMember(Name = "endActivity")]
        internal String[] EndActivity { get; set; }

        /// <summary>
        /// Tracking event to be fired when the asset have completed caching
        /// </summary>
        [DataMember(Name = "cacheComplete")]
        internal String[] CacheComplete { get; set; }

        /// <summary>
        /// Tracking event to be fired when the asset have failed to complete caching
        /// </summary>
        [DataMember(Name = "cacheFailed")]
        internal String[] CacheFailed { get; set; }

        /// <summary>
        /// Tracking event to be fired when the video have errored.
        /// </summary>
        [DataMember(Name = "videoError")]
        internal String[] VideoError { get; set; }

        /// <summary>
        /// The length of the video, in seconds.
        /// </summary>
        [DataMember(Name = "duration")]
        internal long Duration { get; set; }

        /// <summary>
        /// Buttons that should be rendered in an ActionSheet above the video's controls while 
        /// playing the video. Buttons are rendered left to right.
        /// </summary>
        [DataMember(Name = "buttons")]
        internal CachedVideoAdButton[] Buttons { get; set; }

        /// <summary>
        /// Interpreted as a gzipped plain-text CSV file in UTF-8 format, each row lists a possible activity
        /// with fields: activityId,timestamp,message
        /// This file must be truncated by the client as needed
        /// </summary>
        [DataMember(Name = "log")]
        internal CachedVideoAdLogEvent[] Activities { get; set; }

        /// <summary>
        /// A cumulative amount of lengths of time the ad has been defered due
        /// to a phone call.
        /// </summary>
        [DataMember(Name = "deferredViewStart")]
        internal long DeferredViewStart { get; set; }

        /// <summary>
        /// The number of times the ad has been viewed.
        /// </summary>
        [DataMember(Name = "views")]
        internal int Views { get; set; }


        /// <summary>
        /// Every ad stores its video under this same name, and the per-id folder keeps ads apart.
        /// Button ImageFileName values must differ from it and from "ad.json". Otherwise files
        /// overwrite each other and IsOnDisk counts fewer files than it needs.
        /// </summary>
        internal String VideoFileName
        {
            get
            {
                return "video.mp4";
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// A struct describing the action to perform on video completion. 
        /// </summary>
        [DataContract]
        internal struct OnCompletionStruct
        {
            /// <summary>
            /// A URL that should be launched when the video completes.
            /// </summary>
            [DataMember(Name = "url")]
            internal String Url { get; set; }

            /// <summary>
            /// If false, the player should close when the video completes.
            /// If true, the player should stay up after the video completes.
            /// </summary>
            [DataMember(Name = "stayInPlayer")]
            internal bool StayInPlayer { get; set; }
        }

        #endregion
        
        /// <summary>
        /// Only these two counters are copied. Every other field keeps the newly received value.
        /// savedAd must not be null.
        /// </summary>
        internal void UpdatedWithSavedAd(CachedVideoAd savedAd)
        {
            // These values change on the device, Views being incremented by CachedAd.Show. They
            // are therefore taken from the stored copy rather than from the newly received data.
            this.DeferredViewStart = savedAd.DeferredViewStart;
            this.Views = savedAd.Views;
        }
    }
}
