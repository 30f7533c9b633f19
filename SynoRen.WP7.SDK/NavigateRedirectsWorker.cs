#define USEVIDEOHEADER
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Windows;
using System.Collections.Generic;
using System.Reflection;
using SynoRen.WP7.SDK.CachedAds;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;

namespace SynoRen.WP7.SDK
{
	/// <summary>
	/// NavigateRedirectsWorker class.
	/// </summary>
	///
	internal class NavigateRedirectsWorker
	{
		internal enum Mode : int
		{
			AdRequest, AdClick, Overlay
		};

	    private WebBrowser webBrowser;	// holds web browser for navigation redirections handling (overlay mode)
		private Mode mode;				// holds the behavior desired when the redirection is completed
		private MMAdView adView;		// holds ad view to notify

		// allows us to know whether we are in the process of redirecting and not allow webbrowser.navigate to fire
		internal bool			redirecting;
		// holds last redirect uri
		internal Uri			redirectionUri;
		// holds content type
		internal string        contentType;
		// holds the redirection result content
		internal string        content;
        //check we we hid intent or a web page navigation
        internal bool handled;
#if USEVIDEOHEADER
        internal bool videoXHeader;
#endif
		// holds event handler for when we're all done and can notify the caller.
		internal event EventHandler<EventArgs> done;


        private object _UserData;
        internal object UserData
        {
            get { return _UserData; }
            set { _UserData = value; }
        }
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="mode"></param>
		/// <param name="adView"></param>
		/// <param name="webBrowser"></param>
		internal NavigateRedirectsWorker(Mode mode, MMAdView adView, WebBrowser webBrowser)
		{
            this.mode = mode;
			this.adView = adView;
			this.webBrowser = webBrowser;
		}

		/// <summary>
		/// Navigating event handler. This allows us to trap clicking on a link which redirects to a different server.
		/// That redirect url is not permitted even though the redirect result is what we want so we trap it and use
		/// WebRequest.CreateHttp to get the response which we can then use.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void WebBrowserNavigating(object sender, NavigatingEventArgs e)
		{
			lock (this)
			{			
				// If we are currently processing a redirect, just be done and go back to waiting.
				if (redirecting == true || e.Uri.Equals (redirectionUri) == true)
					return;
                redirecting = true;
				// this is a navigating event and we don't know we need to handle it, so cancel it and start
				// our off-line navigation. This one will be successful and then we can do our thing appropriately and
				// re-navigate the web browser to the redirection result. The content of that will appear to come from where
				// we initially started.
				NavigateRedirects(e.Uri);
				e.Cancel = true;
			}
		}

        private static void MapTORDEVANUri(ref Uri uri)
        {
            if (uri.Host.Equals("tordevan", StringComparison.OrdinalIgnoreCase))
            {
                // tordevan:///trafficking/click?partnerid=...
                uri = new Uri(Uri.UnescapeDataString(uri.AbsolutePath).Substring(1).Replace('/', ':'));
            }
            else if(uri.Host.Equals("mmvideo", StringComparison.OrdinalIgnoreCase))
            {
                // mmvideo:///adguid
                uri = new Uri("mmvideo://" + uri.AbsolutePath.Substring(1));
            }
        }

		/// <summary>
		/// Check a Uri and handle redirects for telephone, maps, mp4 and marketplace viewer
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="adType"></param>
		/// <param name="adView"></param>
		/// <returns></returns>
		private static bool HandleUri(Uri uri, string adType, MMAdView adView = null)
		{
			string extension = null;
			if(uri.AbsolutePath.Length >= 4){
				extension = uri.AbsolutePath.Substring(uri.AbsolutePath.Length - 4).ToLower();
			}
            if (uri.Scheme.Equals("tel", StringComparison.OrdinalIgnoreCase))
			{
				new PhoneCallTask { PhoneNumber = uri.LocalPath }.Show();
				TORDEVAN.TaskStartedEvent(adView, MMEventTaskType.PhoneCall);
			}
			else if(uri.Scheme.Equals("sms", StringComparison.OrdinalIgnoreCase))
			{
				new SmsComposeTask { To = uri.LocalPath }.Show();
				TORDEVAN.TaskStartedEvent(adView, MMEventTaskType.TxtMessage);
			}
			else if(uri.Scheme.Equals("maps", StringComparison.OrdinalIgnoreCase) ||
					uri.Scheme.Equals("geo", StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals("maps.google.com", StringComparison.OrdinalIgnoreCase))
			{
				Type bingMapsTaskType = Type.GetType("Microsoft.Phone.Tasks.BingMapsTask, Microsoft.Phone, Version=7.0.0.0, Culture=neutral, PublicKeyToken=24EEC0D8C86CDA1E", false);
				if (bingMapsTaskType != null) // if it can be instantiated, it is available and is the correct version (Mango or later)
                    handleMapsReflectionTask(bingMapsTaskType, uri);
				else // use web browser on NoDo
                    handleMapsWeb(uri);	// not available because its a NoDo version of the phone, use the web browser task to handle the maps
				TORDEVAN.TaskStartedEvent(adView, MMEventTaskType.Maps);
			}
			else if (extension != null && (extension.Equals(".mp4") || extension.Equals(".3gp") || extension.Equals(".avi") || extension.Equals(".3g2") || extension.Equals(".mv4") || extension.Equals(".wmv")))
			{
				new MediaPlayerLauncher { Media = new Uri(uri.ToString(), UriKind.Absolute), Controls = MediaPlaybackControls.All }.Show();
				TORDEVAN.TaskStartedEvent(adView, MMEventTaskType.MediaPlayer);
			}
			else if(uri.Scheme.Equals("mmvideo", StringComparison.OrdinalIgnoreCase))
			{
                if (uri.Host != null) // The ad will be found on disk via the guid in the host.
                {
                    TORDEVAN.Debug.WriteLine("mmvideo: Attempting to play video " + uri.Host);
                    CachedAd ad = CachedAd.Load(uri.Host);
                    if (ad != null)
                    {
                        if (!ad.IsExpired())
                        {
                            if (ad.IsOnDisk())
                                ad.Show(adType);
                            else
                                TORDEVAN.Debug.WriteLine("mmvideo: Ad has not been downloaded.");
                        }
                        else
                            TORDEVAN.Debug.WriteLine("mmvideo: Ad is expired.");
                    }
                    else
                        TORDEVAN.Debug.WriteLine("mmvideo: Ad could not be found.");
                }
			}
			else if((uri.Scheme + "://" + uri.Host + uri.AbsolutePath).Equals("http://social.zune.net/redirect", StringComparison.OrdinalIgnoreCase))
			{
				int x = uri.Query.IndexOf("id=");
				if(-1 != x)
				{
					new MarketplaceDetailTask { ContentType = MarketplaceContentType.Applications, ContentIdentifier = uri.Query.Substring(x + 3, 36) }.Show();
					TORDEVAN.TaskStartedEvent(adView, MMEventTaskType.Market);
				}
			}
			else if(uri.Scheme.Equals("zune", StringComparison.OrdinalIgnoreCase) && uri.Host.Equals("navigate", StringComparison.OrdinalIgnoreCase))
			{
				int x = uri.Query.IndexOf("appID=");
				if(-1 != x)
				{
					new MarketplaceDetailTask { ContentType = MarketplaceContentType.Applications, ContentIdentifier = uri.Query.Substring(x + 6, 36) }.Show();
					TORDEVAN.TaskStartedEvent(adView, MMEventTaskType.Market);
				}
			}
			else
				return false;
			return true;
		}
		
		/// <summary>
		/// handleMapsReflection is primarily to handle calls on OEM devices who have deviated from the "NoDo" standard.
		/// In that case, we can use reflection to instantiate the maps product added in the mango release and launch
		/// a given uri, properly handling cases where the uri indicates geo or maps or other identifiable representation.
		/// </summary>
		/// <param name="bingMapsTaskType"></param>
		/// <param name="uri"></param>
		private static void handleMapsReflectionTask(Type bingMapsTaskType, Uri uri)
		{
			object bmt = Activator.CreateInstance(bingMapsTaskType);
			PropertyInfo pi = bingMapsTaskType.GetProperty("SearchTerm");
			string searchTerm = extractMapSearchTerm(uri);
			pi.SetValue(bmt, searchTerm, null);
			MethodInfo mi = bingMapsTaskType.GetMethod("Show");
			mi.Invoke(bmt, null);
		}
		
		/// <summary>
		/// On NoDo devices, the default channel is the WebBrowserTask, so that we can launch the maps: uri and handle
		/// it for the device.
		/// </summary>
		/// <param name="uri"></param>
		private static void handleMapsWeb(Uri uri)
		{
			string searchTerm = extractMapSearchTerm(uri);
			WebBrowserTask wbt = new WebBrowserTask();
			wbt.URL = Uri.EscapeDataString("maps:" + searchTerm);
			wbt.Show();
		}
		
		/// <summary>
		/// Takes a URI of many forms and returns the search term to use for showing maps to that location.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		private static string extractMapSearchTerm(Uri uri)
		{
			if(uri.Scheme.Equals("maps", StringComparison.OrdinalIgnoreCase)) {
				return uri.LocalPath; // maps:Empire State Building or maps:Mountain View, CA
			} else if(uri.Scheme.Equals("geo", StringComparison.OrdinalIgnoreCase)) {
				string searchTerm = uri.AbsoluteUri.Remove(0,4);
				if(searchTerm.IndexOf(';') > -1)
					searchTerm = searchTerm.Remove(searchTerm.IndexOf(';'));
				return searchTerm;
			} else if(uri.Host.Equals("maps.google.com", StringComparison.OrdinalIgnoreCase)) {
				char[] separator1 = new char[] { '&' };
				char[] separator2 = new char[] { '=' };
				// Parse and handle parameters
				foreach (string pair in uri.Query.Split(separator1))
				{
					string[] kv = pair.Split(separator2);
					// Handle case where params string starts with '?'
					if(kv[0].Equals("q") || kv[0].Equals("?q"))
						return kv[1];
				}
			}
			return string.Empty;
		}
		
        /// <summary>
        /// NavigateRedirects is a function that will query the destination and return the page or redirect as specified.
        /// uri indicates the entry point for the redirect attempt. The web browser and mode given at construction indicate
        /// where the navigation is shown and the behavior desired when the redirection is completed. Upon completion
        /// (successful or otherwise) the done event is fired if it has any handlers.
        /// </summary>
        internal void NavigateRedirects(Uri uri)
        {
			redirectionUri = uri;
            ThreadPool.QueueUserWorkItem(func =>
            {
				MapTORDEVANUri(ref redirectionUri);
				handled = true;
				HttpWebResponse response = null;
				AutoResetEvent autoResetEvent;

				// 
				// In this loop, we continue to navigate to the server at redirectionAddress and see if they respond with a 
				// redirect. We will get a NotSupportedException in some cases which we need to not crash on.
				// So do a special check for that.
				// 
				string adType = null;
				if (adView != null)
					adType = adView.AdType.ToString();
				if (!HandleUri(redirectionUri, adType, adView))
				{
					AsyncCallback cb = null;
					autoResetEvent = new AutoResetEvent(false);
					handled = false;
					do
					{
						try
						{
							if (response != null)
							{
								string redirectTo = response.Headers["Location"];
								response.Close();
								redirectionUri = redirectTo.StartsWith("/") ? new Uri(redirectionUri, redirectTo) : new Uri(redirectTo);
							}
							HttpWebRequest request = WebRequest.CreateHttp(redirectionUri);
							request.AllowAutoRedirect = false;
							request.Method = "GET";
							IAsyncResult r = request.BeginGetResponse(cb ?? (cb = a => autoResetEvent.Set()), request);
							autoResetEvent.WaitOne();
							response = (HttpWebResponse)request.EndGetResponse(r);
							contentType = response.Headers["Content-Type"];
						}
						catch (Exception e)
						{
							if (e.GetType() != typeof(NotSupportedException))
							{
								lock (this) redirecting = false;
								redirectionUri = null;
								content = null;
								// The caller still learns that the navigation is over, with nothing to show.
								if (done != null)
									done(this, null);
								return;
							}
							break;
						}
						if (response.StatusCode >= HttpStatusCode.OK && (int)response.StatusCode < 300)
						{
							break;
						}
					} while (response.StatusCode >= HttpStatusCode.Ambiguous && (int)response.StatusCode < 400);
					if (redirectionUri == null)
					{
						lock (this) redirecting = false;
						return;
					}
					MapTORDEVANUri(ref redirectionUri);
					handled = true; // set this to true since don't have an intent to launch.
					if (!HandleUri(redirectionUri, adType, adView))
					{
						if (mode == Mode.Overlay && webBrowser != null)
						{
							// update the user interface to show the redirection ad content (if my web browset and the object is still in view, etc.)
							Deployment.Current.Dispatcher.BeginInvoke(() =>
							{
								try
								{
									webBrowser.Navigate(redirectionUri);
								}
								catch (InvalidOperationException e)
								{
									TORDEVAN.Debug.WriteLine("Caught InvalidOperationException navigating to {0}", redirectionUri.ToString());
								}
							});
						}
						else if (mode == Mode.AdRequest)
						{
							try
							{
								int contentLength = (int)response.ContentLength;
								if (contentLength > 0)
								{
									int totalRead = 0;
									byte[] tmpbuffer = new byte[contentLength];
									Stream responseStream = response.GetResponseStream();
									while (totalRead < contentLength)
									{
										int read = responseStream.Read(tmpbuffer, totalRead, contentLength - totalRead);
										if (read <= 0)
											break; // uh oh, something is wrong
										totalRead += read;
									}
									content = Encoding.UTF8.GetString(tmpbuffer, 0, contentLength);
								}
								else
								{
									// we'll have to read until 0
									List<byte[]> buffers = new List<byte[]>();
									int cl = 0;
									Stream responseStream = response.GetResponseStream();
									byte[] tmpbuffer = new byte[1024];
									int read;
									while ((read = responseStream.Read(tmpbuffer, 0, 1024)) > 0)
									{
										cl += read;
										Array.Resize(ref tmpbuffer, read);
										buffers.Add(tmpbuffer);
										tmpbuffer = new byte[1024];
									}
									if (cl > 0)
									{
										tmpbuffer = new byte[cl];
										int acc = 0;
										foreach (byte[] buff in buffers)
										{
											Buffer.BlockCopy(buff, 0, tmpbuffer, acc, buff.Length);
											acc += buff.Length;
										}
										content = Encoding.UTF8.GetString(tmpbuffer, 0, cl);
									}
									else
										content = null;
								}
								if (content != null)
								{
									videoXHeader = false;
									foreach (string s in response.Headers.AllKeys)
									{
										if (s.Equals("X-MM-Video"))
										{
                                            videoXHeader = response.Headers["X-MM-Video"].ToLower().Equals("true");
											break;
										}
									}
                                    if (response.Cookies != null)
                                    {
                                        Cookie macId = response.Cookies["MAC-ID"];
                                        if (macId != null)
                                            MMAdView.MacId = macId.Value;
                                    }
								}
							}
							catch (Exception e)
							{
								content = null;
							}
						}
                        handled = false;
					}
                    else
						redirectionUri = null;
                }
					else
						redirectionUri = null;
				if (response != null)
					response.Close();
				lock (this) redirecting = false;
                    
				// Notify caller (doing in a non-UI thread)
				if(done != null)
					done(this, null);
				// yield for a millisecond to allow any pending navigates to be started
				Thread.Sleep(0);
            });
        }                 
    }
}
