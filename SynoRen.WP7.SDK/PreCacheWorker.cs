/*
 * Downloads video ads in the background so they are already on disk when requested. A pass runs on
 * a thread-pool thread and walks HandShake's CachedVideos links, sending a GET to each. A JSON
 * reply is parsed into a CachedAd. If that ad is not already on disk, the pass downloads it and
 * blocks until CacheAdEvent saves or deletes it. A static busy flag lets only one pass run at a
 * time across all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using SynoRen.WP7.SDK.CachedAds;

namespace SynoRen.WP7.SDK
{
    internal class PreCacheWorker
    {
        private const string JSON_RESPONSE_TYPE = "application/json";
        private const int BUFFER_LENGTH = 1024;

        /// <summary>
        /// CacheAdEvent signals this to release the worker thread that waits after ad.Download.
        /// </summary>
        private AutoResetEvent downloadEvent = new AutoResetEvent(false);
        private static Object busyLock;
        private CachedAd ad;
        private static bool busy;
        private static String currentDownload;

        /// <summary>
        /// Holds an ad id only while the Download call itself runs, and is null before and after
        /// it.
        /// </summary>
        internal static String CurrentDownload { get { return currentDownload; } set { currentDownload = value; } }

        static PreCacheWorker()
        {
            busyLock = new Object();
        }

        internal void CacheAdEvent(Object sender, EventArgs e) {
           // A failed download is deleted by id and a successful one saved; either way the waiting
           // worker is released.
           if (!ad.DownloadSuccess) {
               CachedAd.Delete(ad.VideoAd.Id);
           } else {
               ad.Save();
           }
           downloadEvent.Set();
        }

        internal void PreCacheAds() {
            // The check and the set happen under the lock, so a second call made during a pass
            // returns at once.
            lock (busyLock)
            {
                if (busy)
                {
                    return;
                }
                busy = true;
            }
            ThreadPool.QueueUserWorkItem((func) => {
                var autoResetEvent = new AutoResetEvent(false);                
                string[] cachedAds = HandShake.SharedHandShake().CachedVideos;
                if (cachedAds != null && cachedAds.Length > 0) {
                    foreach (string cachedAdLink in cachedAds) {
                        try {
                            HttpWebRequest req = WebRequest.CreateHttp(cachedAdLink);
                            req.AllowAutoRedirect = false;
                            req.Method = "GET";
                            // The event makes the asynchronous request blocking until its callback
                            // fires; redirects are not followed.
                            IAsyncResult asyncResult = req.BeginGetResponse((a) => { autoResetEvent.Set(); }, req);
                            autoResetEvent.WaitOne();
                            using (HttpWebResponse resp = (HttpWebResponse)req.EndGetResponse(asyncResult))
                            if (resp.ContentType != null) {
                                // The content type must equal the string exactly; a value with
                                // parameters such as a charset does not match, and the link is
                                // skipped.
                                if (resp.ContentType.Equals(JSON_RESPONSE_TYPE)) {
                                    string reply = null;
                                    int length;
                                    List<byte[]> buffers = new List<byte[]>();
                                    int i = 0;
                                    Stream @in = resp.GetResponseStream();
                                    // Each chunk is trimmed to the bytes read, and a new buffer is
                                    // allocated because the old one is kept; a 2500-byte body read
                                    // in full chunks is stored as 1024, 1024 and 452 bytes, with
                                    // i=2500.
                                    for (byte[] buffer = new byte[BUFFER_LENGTH]; (length = @in.Read(buffer, 0, BUFFER_LENGTH)) > 0; buffer = new byte[BUFFER_LENGTH]) {
                                        i += length;
                                        Array.Resize(ref buffer, length);
                                        buffers.Add(buffer);
                                    }
                                    // An empty body leaves reply null, so the link is skipped.
                                    if (i > 0) {
                                        byte[] buffer = new byte[i];
                                        int c = 0;
                                        foreach (byte[] subBuf in buffers) {
                                            Buffer.BlockCopy(subBuf, 0, buffer, c, subBuf.Length);
                                            c += subBuf.Length;
                                        }
                                        reply = Encoding.UTF8.GetString(buffer, 0, i);
                                    }
                                    if (reply != null) {
                                        ad = JSONHelper.Deserialize<CachedAd>(reply);
                                        if (!CachedAd.IsCachedAdOnDisk(ad.VideoAd.Id)) {
                                            TORDEVAN.Debug.WriteLine("Precaching {0}...", ad.VideoAd.Id);
                                            // The handler is attached before Download so the
                                            // completion is not missed, and removed after the
                                            // wait.
                                            ad.DownloadCompleted += CacheAdEvent;
                                            PreCacheWorker.CurrentDownload = ad.VideoAd.Id;
                                            ad.Download();
                                            PreCacheWorker.CurrentDownload = null;
                                            downloadEvent.WaitOne();
                                            downloadEvent.Reset();
                                            ad.DownloadCompleted -= CacheAdEvent;
                                        } else {
                                            TORDEVAN.Debug.WriteLine("Precacher skipping {0}, already on disk...", ad.VideoAd.Id);
                                        }
                                    }
                                }
                            }
                        } catch (Exception ex) {
                            // A failure on one link is only logged, and the loop moves on to the
                            // next link.
                            TORDEVAN.Debug.WriteLine(ex.Message);
                        }
                    }
                }
                // Cleared after all links are handled, so the next PreCacheAds call can start a
                // new pass.
                busy = false;
                Thread.Sleep(0);
            });
        }
    }
}
