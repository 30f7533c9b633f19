using System;
using System.IO.IsolatedStorage;
using System.Net;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace SynoRen.WP7.SDK.CachedAds
{
    /// <summary>
    /// Represents a downloaded ad with its associated images.
    /// </summary>
    /// <remarks>
    /// A <see cref="CachedAd"/> object is located in the device's isolated storage. No internet
    /// connection is required to display a <see cref="CachedAd"/> after it has been successfully
    /// downloaded.
    /// </remarks>
    [DataContract]
    internal class CachedAd
    {
        #region Fields

        /// <summary>
        /// Lock for the CachedAd directory.
        /// </summary>
        static private Object directoryLock = new Object();

        /// <summary>
        /// The name of the directory used for saving cached components.
        /// </summary>
        static internal String _CacheDirectory = "SynoRenCache";

        /// <summary>
        /// The name of the file that contains the cached ad's data.
        /// </summary>
        static private String _CacheFile = "ad.json";

        /// <summary>
        /// A <see cref="Dictionary"/> of all the ads in the cache; where the
        /// key is the ad's id and the value is it's acid.
        /// </summary>
        static private Dictionary<String, String> cachedAdSet = null;

        /// <summary>
        /// A comma-delimited <see cref="string"/> of all the activity ids
        /// reported for ads in the cache.
        /// </summary>
        static private string cachedAdList = null;

        /// <summary>
        /// Lock for the cached ad list.
        /// </summary>
        static private Object cachedAdListLock = new Object();

        /// <summary>
        /// A flag specifying if the cached ad list has been loaded this session.
        /// </summary>
        static private bool cachedAdListLoaded = false;
        #endregion

        #region Serialized Members

        /// <summary>
        /// The ad's type. Can be "takeover".
        /// </summary>
        [DataMember(Name = "type")]
        internal String Type { get; set; }

        /// <summary>
        /// The ad's video ad data.
        /// </summary>
        [DataMember(Name = "video")]
        internal CachedVideoAd VideoAd { get; set; }
        #endregion

        #region Properties

        /// <summary>
        /// Whether all download callbacks have completed.
        /// </summary>
        internal bool Downloaded { get; set; }

        /// <summary>
        /// Whether all components of the ad were downloaded successfully.
        /// </summary>
        internal bool DownloadSuccess { get; set; }

        /// <summary>
        /// The last exception that occurred while downloading.
        /// </summary>
        internal MMException DownloadException { get; set; }

        /// <summary>
        /// Arbitrary data attached to this ad by the caller.
        /// </summary>
        internal Object UserInfo { get; set; }

        /// <summary>
        /// The directory that contains the ad cache. The directory is created if it
        /// does not already exist.
        /// </summary>
        internal static String CacheDirectory
        {
            get
            {
                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    lock (directoryLock)
                    {
                        if (!isolatedStorageFile.DirectoryExists(_CacheDirectory))
                        {
                            isolatedStorageFile.CreateDirectory(_CacheDirectory);
                        }

                        return _CacheDirectory;
                    }
                }
            }
        }

        /// <summary>
        /// The directory that contains all the assets for this ad. The directory and path
        /// is created if not previously existing.
        /// </summary>
        internal String Directory
        {
            // Each read makes sure both the cache root and this ad's subfolder exist, so Save and
            // DownloadCallback can open files here without creating folders first. An ad id of
            // "42" gives "SynoRenCache\42". VideoAd and its Id must be set before the first read.
            get
            {
                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    lock (directoryLock)
                    {
                        if (!isolatedStorageFile.DirectoryExists(_CacheDirectory))
                        {
                            isolatedStorageFile.CreateDirectory(_CacheDirectory);
                        }
                        if (!isolatedStorageFile.DirectoryExists(_CacheDirectory + "\\" + VideoAd.Id))
                        {
                            isolatedStorageFile.CreateDirectory(_CacheDirectory + "\\" + VideoAd.Id);
                        }

                        return _CacheDirectory + "\\" + VideoAd.Id;
                    }
                }
            }
        }

        /// <summary>
        /// The URL of the image to use for the app's flip tile image.
        /// </summary>
        internal string TileImage
        {
            // Uses the image of the first button marked LeaveBehind. With no such button the
            // result is null. VideoAd.Buttons must not be null.
            get
            {
                CachedVideoAdButton closeButton = null;
                foreach (CachedVideoAdButton button in VideoAd.Buttons)
                {
                    if (button.LeaveBehind)
                    {
                        closeButton = button;
                        break;
                    }
                }

                return closeButton != null ? closeButton.Image : null;
            }
        }

        #endregion

        #region Events

        internal event EventHandler<EventArgs> DownloadCompleted;
        
        #endregion
        
        #region Saved Cache

        /// <summary>
        /// Called when an ad has been saved to disk.  Adds the ad
        /// to the saved list of ads.
        /// </summary>
        /// <param name="cachedAd">The ad that was cached.</param>
        private static void CachedAdDownloaded(CachedAd cachedAd)
        {
            // cachedAdSet and cachedAdList change only under cachedAdListLock.
            lock (cachedAdListLock)
            {
                // Ads without a Vid are never listed, which matches the filter used when loading
                // from disk.
                if (cachedAd.VideoAd.Vid == null)
                {
                    return;
                }
                // The first-time load in CachedAdList replaces cachedAdSet with a fresh
                // dictionary. It must run before adding, or a later first load would drop this
                // entry.
                if (!cachedAdListLoaded)
                {
                    CachedAdList();
                }
                if (cachedAdSet == null)
                {
                    cachedAdSet = new Dictionary<String, String>();
                }

                cachedAdSet[cachedAd.VideoAd.Id] = cachedAd.VideoAd.Vid;
                // Clearing the cached string makes CachedAdList rebuild it with the new acid on
                // its next call.
                cachedAdList = null;
            }
        }

        /// <summary>
        /// Removes an ad from the in-memory set after its files are deleted. The set is loaded
        /// first for the same reason as in CachedAdDownloaded. Remove ignores an id that is not in
        /// the set.
        /// </summary>
        private static void CachedAdDeleted(String id)
        {
            lock (cachedAdListLock)
            {
                if (!cachedAdListLoaded)
                {
                    CachedAdList();
                }

                if (cachedAdSet == null)
                {
                    return;
                }

                cachedAdSet.Remove(id);
                cachedAdList = null;
            }
        }

        /// <summary>
        /// Returns the acids of all fully cached ads joined with commas, or null when none are
        /// cached. The disk scan runs once per session, and later changes come through
        /// CachedAdDownloaded and CachedAdDeleted. A set {"a": "v1", "b": "v2"} gives "v1,v2" in
        /// the dictionary's enumeration order.
        /// </summary>
        internal static String CachedAdList()
        {
            // Under the lock, so a download callback does not change the set while it is read.
            lock (cachedAdListLock)
            if (cachedAdList == null)
            {
                if (!cachedAdListLoaded)
                {
                    cachedAdSet = new Dictionary<String, String>();
                    CachedAd[] cachedAds = LoadAllCachedAds();
                    if (cachedAds != null)
                    {
                        foreach (CachedAd ad in cachedAds)
                        {
                            // An ad counts only if it has a Vid and all its component files are
                            // present, so partly downloaded ads are left out.
                            if (ad.VideoAd.Vid != null && ad.IsOnDisk())
                            {
                                cachedAdSet.Add(ad.VideoAd.Id, ad.VideoAd.Vid);
                            }

                        }
                    }
                    // Set even when nothing was found, so an empty cache is not rescanned on every
                    // call.
                    cachedAdListLoaded = true;
                }

                // With an empty set, cachedAdList stays null and is rebuilt on each call, but only
                // from memory.
                if (cachedAdSet != null && cachedAdSet.Count > 0)
                {
                    StringBuilder activities = new StringBuilder();
                    foreach (String acid in cachedAdSet.Values)
                    {
                        if (activities.Length > 0)
                        {
                            activities.Append("," + acid);
                        }
                        else
                        {
                            activities.Append(acid);
                        }
                    }
                    cachedAdList = activities.ToString();
                }
            }
            return cachedAdList;
        }

        /// <summary>
        /// Reverse lookup by value with a linear scan. Acids compare case-insensitively. Returns
        /// null when the set is empty, not yet loaded or has no match. It never triggers loading.
        /// </summary>
        internal static String MapAcidToId(String acid)
        {
            lock (cachedAdListLock)
            if (cachedAdSet != null && cachedAdSet.Count > 0)
            {
                foreach (String id in cachedAdSet.Keys)
                {
                    if (cachedAdSet[id].Equals(acid, StringComparison.OrdinalIgnoreCase))
                    {
                        return id;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads an ad by its ID.
        /// </summary>
        /// <param name="id">The ID of the ad to load. Must not be null.</param>
        /// <returns>The ad, or null if the file does not exist or can't be loaded.</returns>
        internal static CachedAd Load(String id)
        {
            CachedAd cachedAd = null;

            // An empty id returns early, so the cache root itself is never probed as an ad folder.
            if (id == null || id.Length == 0)
            {
                return null;
            }

            // Read and parse failures are logged and give null rather than throwing.
            try
            {
                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // If the file for this ad doesn't exist, don't bother loading it
                    if (isolatedStorageFile.FileExists(_CacheDirectory + "\\" + id + "\\" + _CacheFile))
                    {
                        using (IsolatedStorageFileStream stream = isolatedStorageFile.OpenFile(_CacheDirectory + "\\" + id + "\\" + _CacheFile, FileMode.Open))
                        {
                            // The whole file is read into memory and decoded as UTF-8, the same
                            // encoding Save writes.
                            byte[] buffer = new byte[stream.Length];
                            stream.Read(buffer, 0, buffer.Length);
                            stream.Close();

                            cachedAd = JSONHelper.Deserialize<CachedAd>(Encoding.UTF8.GetString(buffer, 0, buffer.Length));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine("An error occurred while loading the ad with id {0}", e, id);
            }

            return cachedAd;
        }

        /// <summary>
        /// Loads all the ads in the cache.
        /// </summary>
        /// <returns>All the ads in the cache, or null if none are found.</returns>
        internal static CachedAd[] LoadAllCachedAds()
        {
            List<CachedAd> cachedAds = new List<CachedAd>();

            try
            {
                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // A missing root means nothing is cached. The result is then null, never an
                    // empty array.
                    if (!isolatedStorageFile.DirectoryExists(_CacheDirectory))
                    {
                        return null;
                    }

                    // GetDirectoryNames returns bare folder names, which are the ad ids Load
                    // expects. Folders without a readable ad.json are skipped.
                    foreach (String path in isolatedStorageFile.GetDirectoryNames(_CacheDirectory + "\\*"))
                    {
                        CachedAd cachedAd = Load(path);
                        if (cachedAd != null)
                        {
                            cachedAds.Add(cachedAd);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception partway keeps the ads loaded before it.
                TORDEVAN.Error.WriteLine("An error occurred while loading all cached ads", e);
            }

            if (cachedAds.Count <= 0)
            {
                return null;
            }

            CachedAd[] all = new CachedAd[cachedAds.Count];
            cachedAds.CopyTo(all);

            return all;
        }

        /// <summary>
        /// Deletes the ad with the specified Id.
        /// </summary>
        /// <param name="id">The Id of the ad we want to delete.</param>
        internal static void Delete(String id)
        {
            if (id == null || id.Length == 0)
            {
                return;
            }

            try
            {
                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Check if the ad directory exists
                    if (!isolatedStorageFile.DirectoryExists(_CacheDirectory + "\\" + id))
                    {
                        return;
                    }

                    // If it exists then loop through it all the files within the directory and delete them one by one
                    foreach (String file in isolatedStorageFile.GetFileNames(_CacheDirectory + "\\" + id + "\\*"))
                    {
                        // DeleteDirectory throws on a non-empty folder, so every file has to be
                        // removed first.
                        isolatedStorageFile.DeleteFile(_CacheDirectory + "\\" + id + "\\" + file);
                    }
                    // After the files are all deleted we can finally delete the directory
                    isolatedStorageFile.DeleteDirectory(_CacheDirectory + "\\" + id);
                }
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine("An error occurred while deleting the cached ad with id {0}", e, id);
            }
            
            // Also reached after a logged failure, so the id leaves the in-memory set even if
            // files remain. An id with no folder returns earlier and stays in the set.
            TORDEVAN.Verbose.WriteLine("Deleted ad " + id);
            CachedAdDeleted(id);
        }

        /// <summary>
        /// Test if this ad's data with id is stored on disk. This 
        /// does not check if the ad itself is on disk.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal static Boolean IsCachedAdFileOnDisk(String id)
        {
            // Checks only for ad.json, not the video or images. IsCachedAdOnDisk checks those as
            // well.
            using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return isolatedStorageFile.FileExists(_CacheDirectory + "\\" + id + "\\" + _CacheFile);
            }
        }

        /// <summary>
        /// Tests if this ad is on disk and if it is all components.
        /// </summary>
        /// <remarks>
        /// This does not check for expired ads.
        /// </remarks>
        /// <param name="id">The id for this ad.</param>
        /// <returns></returns>
        internal static Boolean IsCachedAdOnDisk(String id)
        {
            // The data is loaded first because the required file count depends on the ad's button
            // count.
            CachedAd cachedAd = CachedAd.Load(id);
            if (cachedAd == null)
            {
                return false;
            }
            return cachedAd.IsOnDisk();
        }

        /// <summary>
        /// Saves the ad.
        /// </summary>
        internal void Save()
        {
            // FileMode.Create overwrites the previous ad.json. Reading Directory also creates the
            // ad folder if it is missing. Exceptions reach the caller.
            using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (IsolatedStorageFileStream stream = isolatedStorageFile.OpenFile(Directory + "\\" + _CacheFile, FileMode.Create))
                {
                    TORDEVAN.Verbose.WriteLine("Saving cached ad " + VideoAd.Id + " to " + Directory + "\\" + _CacheFile);
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(JSONHelper.Serialize<CachedAd>(this));
                    stream.Write(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Tests if this ad is on disk and all its components are.
        /// </summary>
        /// <remarks>
        /// This does not check for expired ads.
        /// </remarks>
        /// <returns></returns>
        internal Boolean IsOnDisk()
        {
            // Completeness is judged by count only: ad.json, the video and one image per button.
            // With 3 buttons, at least 5 files are needed. File names are not checked.
            try
            {
                using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Check that the directory exists
                    if (!isolatedStorageFile.DirectoryExists(_CacheDirectory + "\\" + VideoAd.Id))
                    {
                        return false;
                    }
                    // Check the file count
                    if (isolatedStorageFile.GetFileNames(_CacheDirectory + "\\" + VideoAd.Id + "\\*").Length < VideoAd.Buttons.Length + 2)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine("An error occurred while checking if the ad is on the disk", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tests if this ad is expired or not.
        /// </summary>
        /// <returns></returns>
        internal Boolean IsExpired()
        {
            // Compared with local time. A default Expiration always counts as expired.
            return VideoAd.Expiration < DateTime.Now;
        }

        /// <summary>
        /// Reading Directory here also creates the ad folder, so the first check in Download
        /// prepares it.
        /// </summary>
        private bool DoesComponentExist(string name)
        {
            using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return isolatedStorageFile.FileExists(Directory + "\\" + name);
            }
        }

        private Object downloadLock;
        private int toCallback;
        private int toDownload;
        
        /// <summary>
        /// Downloads the ad's video and button images that are not
        /// yet in isolated storage.
        /// </summary>
        /// <remarks>
        /// The components are stored in the isolated storage of the app
        /// so the ad can later be opened off the disk without needing internet.
        /// <see cref="DownloadCompleted"/> is raised when the download finishes.
        /// </remarks>
        internal void Download()
        {
            try
            {
                downloadLock = new Object();
                // One slot for the video plus one per button, so 2 buttons give 3 for both
                // counters.
                toCallback = toDownload = VideoAd.Buttons.Length + 1;
                DownloadSuccess = Downloaded = false;
                if (!DoesComponentExist(VideoAd.VideoFileName))
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(VideoAd.ContentUrl);
                    request.AllowAutoRedirect = true;
                    request.BeginGetResponse(new AsyncCallback(DownloadCallback), request);
                }
                else
                {
                    // A component already stored counts as done for both counters and gets no
                    // request.
                    TORDEVAN.Verbose.WriteLine("Cached ad video file already downloaded, skipping...");
                    toDownload--;
                    toCallback--;
                }

                for (int i = 0; i < VideoAd.Buttons.Length; i++)
                {
                    if (!DoesComponentExist(VideoAd.Buttons[i].ImageFileName))
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(VideoAd.Buttons[i].Image);
                        request.AllowAutoRedirect = true;
                        request.BeginGetResponse(new AsyncCallback(DownloadCallback), request);
                    }
                    else
                    {
                        lock (downloadLock)
                        {
                            TORDEVAN.Verbose.WriteLine("Cached ad file " + VideoAd.Buttons[i].ImageFileName + " already downloaded, skipping...");
                            toDownload--;
                            toCallback--;
                        }
                    }
                }

                lock (downloadLock)
                {
                    // A last response that came in before this point has raised DownloadCompleted
                    // already.
                    if (toDownload > 0 || Downloaded)
                    {
                        return;
                    }

                    DownloadSuccess = Downloaded = true;

                    if (Downloaded && DownloadCompleted != null)
                    {
                        DownloadCompleted(this, null);
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine("An error occurred while downloading", e);

                // A failure while starting requests reports completion at once, with the exception
                // kept in DownloadException.
                DownloadSuccess = Downloaded = false;
                DownloadException = new MMException(e);
                if (DownloadCompleted != null)
                {
                    DownloadCompleted(this, null);
                }
            }
        }

        public void DownloadCallback(IAsyncResult result)
        {
            HttpWebRequest request = (HttpWebRequest)result.AsyncState;
            try
            {
                using (WebResponse response = request.EndGetResponse(result))
                if (response.ContentLength > 0)
                {
                    // Figure out what file this (image or video) is for from the request URI.
                    String name = null;
                    // The target file is found by matching the request URI against each button's
                    // Image URL. A response that matches no button is saved as the video.
                    for (int i = 0; i < VideoAd.Buttons.Length; i++)
                    {
                        if (VideoAd.Buttons[i].Image.Equals(request.RequestUri.ToString()))
                        {
                            name = VideoAd.Buttons[i].ImageFileName;
                            break;
                        }
                    }
                    if (name == null)
                    {
                        name = this.VideoAd.VideoFileName;
                    }

                    using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // FileMode.Create replaces any partial file left by an earlier attempt.
                        using (IsolatedStorageFileStream stream = isolatedStorageFile.OpenFile(Directory + "\\" + name, FileMode.Create))
                        {
                            Stream imageSource = response.GetResponseStream();

                            // Copied in 4096-byte chunks, so the video is never held in memory
                            // whole.
                            byte[] buffer = new byte[4096];
                            int bytesRead;
                            while ((bytesRead = imageSource.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                stream.Write(buffer, 0, bytesRead);
                            }
                            stream.Flush();

                            TORDEVAN.Verbose.WriteLine("Saved " + request.RequestUri + " to " + Directory + "\\" + name);

                            lock (downloadLock)
                            {
                                toDownload--;
                            }
                        }
                    }
                }
                else
                {
                    TORDEVAN.Error.WriteLine("{0} failed to download.", request.RequestUri);
                    DownloadException = new MMException(MMErrorCode.RequestBadResponse);
                }
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine("{0} failed to download due to an exception.", e, request.RequestUri);
                TORDEVAN.Error.WriteLine(e.Message);
                DownloadException = new MMException(e);
            }
            finally
            {
                // Every response, good or bad, decrements toCallback exactly once here.
                lock (downloadLock)
                {
                    toCallback--;
                    // This assignment sets Downloaded, which stays false until the last awaited
                    // response arrives. The outcome is decided only then, and only once.
                    if (Downloaded = toCallback <= 0)
                    {
                        // Success needs every component saved. If any component failed, the
                        // cacheFailed tracking runs instead and the ad is not added to the cached
                        // set.
                        if (toDownload <= 0)
                        {
                            DownloadSuccess = true;
                            if (VideoAd.CacheComplete != null && VideoAd.CacheComplete.Length>0)
                            {
                                foreach(String url in VideoAd.CacheComplete)
                                {
                                    CachedVideoAdLogEvent.LogEvent(url);
                                }
                            }
                            // Registers the acid so CachedAdList includes this ad. It takes
                            // cachedAdListLock while downloadLock is held.
                            CachedAdDownloaded(this);
                        }
                        else if (VideoAd.CacheFailed != null && VideoAd.CacheFailed.Length > 0)
                        {
                            foreach (String url in VideoAd.CacheFailed)
                            {
                                CachedVideoAdLogEvent.LogEvent(url);
                            }
                        }
                        // Raised for both success and failure, and DownloadSuccess and
                        // DownloadException tell them apart. It is raised while downloadLock is
                        // held.
                        if (DownloadCompleted != null)
                        {
                            DownloadCompleted(this, null); 
                        }
                    }
                }
            }
        }

        internal void Show()
        {
            Show(null);
        }

        internal void Show(String adType)
        {
            // The incremented view count is saved before navigating, so it is kept even if
            // playback never starts.
            VideoAd.Views++;
            Save();
            HandShake.SharedHandShake().UpdateLastVideoViewedTime(adType);

            // Navigation goes through the dispatcher because the root frame belongs to the UI
            // thread. RootVisual must be a Frame. The page gets the ad id in the query string.
            Deployment.Current.Dispatcher.BeginInvoke(new Action(()=>((Frame)Application.Current.RootVisual).Navigate(new Uri("/SynoRen.WP7.SDK;component/CachedVideoPage.xaml?id=" + VideoAd.Id, UriKind.Relative))));
            MMAdView.StopTile();
        }

        /// <summary>
        /// Carries the view count and deferred time from the stored copy into this newer ad data,
        /// so fresh data does not reset them. If there is no readable ad.json, nothing changes.
        /// </summary>
        internal void UpdateWithSavedAd()
        {
            if (!IsCachedAdFileOnDisk(VideoAd.Id))
            {
                return;
            }
            CachedAd adOnDisk = CachedAd.Load(VideoAd.Id);
            if (adOnDisk != null)
            {
                VideoAd.UpdatedWithSavedAd(adOnDisk.VideoAd);
            }
        }

        #endregion
    }
}
