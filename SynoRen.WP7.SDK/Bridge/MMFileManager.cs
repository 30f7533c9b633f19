using SynoRen.WP7.SDK.CachedAds;

namespace SynoRen.WP7.SDK.Bridge
{
    /// <summary>
    /// Where a creative's files lie in the phone store: under the cached ads' folder.
    /// </summary>
    internal static class MMFileManager
    {
        internal static readonly string CREATIVE_CACHE_DIRECTORY = CachedAd._CacheDirectory;

        /// <summary>
        /// A creative's path ("adId/video.mp4", "/adId/video.mp4") in the store's form below that
        /// folder ("\adId\video.mp4").
        /// </summary>
        internal static string FixPath(string path)
        {
            return "\\" + path.Replace('/', '\\').TrimStart('\\');
        }
    }
}
