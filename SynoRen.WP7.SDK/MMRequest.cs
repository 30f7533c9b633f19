/*
 * Holds an apid, its success and failure callbacks, and whether it came from an interstitial Fetch
 * (true) or a banner GetAd (false); its values are set only in the constructor.
 */
namespace SynoRen.WP7.SDK
{
    internal class MMRequest
    {         
        internal string Apid { get; private set; }
        internal MMRequestSucceededDelegate SuccessDelegate { get; private set; }
        internal MMRequestFailedDelegate FailedDelegate { get; private set; }
        internal bool Fetch { get; private set; }

        internal MMRequest(string apid, MMRequestSucceededDelegate successDelegate, MMRequestFailedDelegate failedDelegate, bool fetch)
        {
            this.Apid = apid;
            this.SuccessDelegate = successDelegate;
            this.FailedDelegate = failedDelegate;
            this.Fetch = fetch;
        }
    }
}
