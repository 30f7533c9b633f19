using System;
using System.Net;
using System.Runtime.Serialization;
using System.IO;

namespace SynoRen.WP7.SDK.CachedAds
{
    /// <summary>
    /// Represents an instant play tracking event to be logged while serving an ad
    /// </summary>
    [DataContract]
    internal class CachedVideoAdLogEvent
    {
        /// <summary>
        /// The length of time in milliseconds that must pass before the activities are to be fired.
        /// </summary>
        [DataMember(Name = "time")]
        internal long Position { get; set; }

        /// <summary>
        /// A list of urls that should be fired when the video reaches the specified position in playback,
        /// </summary>
        [DataMember(Name = "urls")]
        internal string[] Activities { get; set; }

        /// <summary>
        /// Makes an HTTP GET to the given URL
        /// </summary>
        /// <param name="activity">A valid URL to be called</param>
        internal static void LogEvent(string activity)
        {
            // Failures while creating or starting the request are caught here; the response is
            // closed unread in LogEventCallback.
            try
            {
                TORDEVAN.Verbose.WriteLine("Logging event to: " + activity);

                // A relative or malformed URL throws here and is only logged.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(activity);
                request.AllowAutoRedirect = true;
                request.BeginGetResponse(new AsyncCallback(LogEventCallback), request);
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine("An error occurred while... logging an event?", e);
            }
        }

        /// <summary>
        /// The HTTP GET callback: it ends the request and closes the response, whose content is
        /// ignored; a failed request is only logged.
        /// </summary>
        /// <param name="result"></param>
        public static void LogEventCallback(IAsyncResult result)
        {
            try
            {
                ((HttpWebRequest)result.AsyncState).EndGetResponse(result).Close();
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine("An error occurred while logging an event.", e);
            }
        }

        /// <summary>
        /// Logs the events locked in this event trigger!
        /// </summary>
        internal void Log()
        {
            // Throws if Activities is null, which happens when the "urls" member is missing from
            // the data; each URL is fired independently, so one bad URL does not stop the rest.
            foreach (string activity in Activities)
            {
                LogEvent(activity);
            }
        }
    }
}
