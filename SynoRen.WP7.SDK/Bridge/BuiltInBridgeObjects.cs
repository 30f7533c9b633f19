using System;
using Microsoft.Phone.Controls;
using System.Threading;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.Tasks;
using System.Net;
using SynoRen.WP7.SDK.CachedAds;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Globalization;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace SynoRen.WP7.SDK.Bridge
{
	class MMMedia : EVBETIAObject
	{
		AutoResetEvent autoResetEvent;

		byte[] image;

		private Boolean IsCameraAvailable()
		{
			return true;
		}

		private Boolean IsPictureChooserAvailable()
		{
			return true;
		}

		/**
		 * MM.Media.isSourceTypeAvailable
		 * 
		 * Check if a source is available for retrieval of a media.
		 * 
		 * Arguments: sourceType (Camera or Photo Library)
		 * 
		 * Return: string (true if that source is available, false otherwise)
		 */
		public EVBETIAResponse isSourceTypeAvailable(Dictionary<string, string> arguments)
		{
			if (arguments.ContainsKey("sourceType"))
			{
				if ((arguments["sourceType"].Equals("Camera", StringComparison.OrdinalIgnoreCase) && IsCameraAvailable()) || 
					(arguments["sourceType"].Equals("Photo Library", StringComparison.OrdinalIgnoreCase) && IsPictureChooserAvailable()))
				{
					return EVBETIAResponse.ResponseWithSuccess();
				}
			}
			
			return null;
		}

		/**
		 * MM.Media.availableSourceTypes
		 * 
		 * Retrieve an array of the available source types.
		 * 
		 * Arguments: None
		 * 
		 * Return: string (JSON array of sources, e.g. ["Camera", "Photo Library"])
		 */
		public EVBETIAResponse availableSourceTypes(Dictionary<string, string> arguments)
		{
			EVBETIAResponse response = new EVBETIAResponse();
			response.Result = EVBETIAResponse.RESULT_SUCCESS;
			response.Response = "[\"Camera\",\"Photo Library\"]";
			response.ResponseIsJSON = true;
			
			return response;
		}

		/// <summary>
		/// Resize an image to the specified width and height. Currently not implemented.
		/// </summary>
		/// <param name="arguments">Parameters for resizing the image.</param>

		private void ResizeImage(Dictionary<string, string> arguments)
		{
		}

		internal void ImageTaskCompleted(object sender, PhotoResult e)
		{
			if (e.TaskResult == TaskResult.OK)
			{
				image = new byte[e.ChosenPhoto.Length];
				e.ChosenPhoto.Read(image, 0, image.Length);
				e.ChosenPhoto.Dispose();
				autoResetEvent.Set();
			}
			else
			{
				image = null;
				autoResetEvent.Set();
			}
		}

		/**
		 * MM.Media.getPicture
		 * 
		 * Prompt user for selecting a picture from a source (photo library, camera).
		 * 
		 * Arguments: sourceType (Photo Library, Camera) 
		 * 
		 * Return: base64-encoded string of the image data. Null if there was a problem retrieving image.
		 */
		public EVBETIAResponse getPicture(Dictionary<string, string> arguments)
		{
			if (arguments == null)
			{
				return null;
			}
			
			if (arguments.ContainsKey("sourceType"))
			{
				if (arguments["sourceType"].Equals("Camera", StringComparison.OrdinalIgnoreCase))
				{
					autoResetEvent = new AutoResetEvent(false);
					
					CameraCaptureTask ccTask = new CameraCaptureTask();
					ccTask.Completed += new EventHandler<PhotoResult>(ImageTaskCompleted);
					ccTask.Show();
					autoResetEvent.WaitOne();
					
					if (image != null)
					{
						EVBETIAResponse response = new EVBETIAResponse();
						response.Result = EVBETIAResponse.RESULT_SUCCESS;
						response.Response = Convert.ToBase64String(image);
						image = null;
						return response;
					}
				}
				else if (arguments["sourceType"].Equals("Photo Library", StringComparison.OrdinalIgnoreCase))
				{
					autoResetEvent = new AutoResetEvent(false);
					
					PhotoChooserTask pcTask = new PhotoChooserTask();
					pcTask.Completed += new EventHandler<PhotoResult>(ImageTaskCompleted);
					pcTask.Show();
					autoResetEvent.WaitOne();
					
					if (image != null)
					{
						EVBETIAResponse response = new EVBETIAResponse();
						response.Result = EVBETIAResponse.RESULT_SUCCESS;
						response.Response = Convert.ToBase64String(image);
						image = null;
						return response;
					}
				}
			}
			
			return null;
		}
		
		/**
		 * MM.Media.writeToPhotoLibrary
		 * 
		 * Write media to the local photo library.
		 * 
		 * Arguments: path (the path to the source file)
		 *  title (The title for the image, if stored)
		 * 
		 * Return: string ("success" if it stored, null if there was a problem)
		 */
		public EVBETIAResponse writeToPhotoLibrary(Dictionary<string, string> arguments)
		{

			if (arguments.ContainsKey("path"))
			{
				
				byte[] dataBuffer = null;

				var path = MMFileManager.FixPath(arguments["path"]);

				//Load the file
				try
				{
					using (var f = IsolatedStorageFile.GetUserStoreForApplication())
					{
						if (f.FileExists(MMFileManager.CREATIVE_CACHE_DIRECTORY + path))
						{
							using (var fs = f.OpenFile(MMFileManager.CREATIVE_CACHE_DIRECTORY + path, FileMode.Open))
							{
								dataBuffer = new byte[fs.Length];
								fs.Read(dataBuffer, 0, (int)fs.Length);
							}
						}
					}
				}
				catch (Exception ex)
				{
					dataBuffer = null;
					TORDEVAN.Error.WriteLine("An error ocurred while writing to the photo library", ex);
				}

				if (dataBuffer != null)
				{
					MediaLibrary media = new MediaLibrary();
					media.SavePicture(arguments.ContainsKey("title") ? arguments["title"] : "mm_picture", dataBuffer);
					return EVBETIAResponse.ResponseWithSuccess();
				}
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}
		
		/**
		 * MM.Media.playVideo
		 * 
		 * Play a video in the full screen player.
		 * 
		 * Arguments: path (the path to the source file)
		 * 
		 * Return: string ("success" if it played, null if there was a problem)
		 */
		public EVBETIAResponse playVideo(Dictionary<string, string> arguments)
		{
			if (arguments.ContainsKey("path"))
			{
				var path = MMFileManager.FixPath(arguments["path"]);
				try
				{
					using (var f = IsolatedStorageFile.GetUserStoreForApplication())
					{
						if (f.FileExists(MMFileManager.CREATIVE_CACHE_DIRECTORY + path))
						{
							MediaPlayerLauncher mpl = new MediaPlayerLauncher();
							mpl.Media = new Uri(MMFileManager.CREATIVE_CACHE_DIRECTORY + path, UriKind.Relative);
							mpl.Controls = MediaPlaybackControls.All;
							mpl.Location = MediaLocationType.Data;
							mpl.Show();

							return EVBETIAResponse.ResponseWithSuccess();
						}
					}
				}
				catch (Exception ex)
				{
					TORDEVAN.Error.WriteLine("An error occurred while attempting to play the video", ex);
				}
			}
			return null;
		}

		/* 
		 * Play audio with background player
		 */
		public EVBETIAResponse playAudio(Dictionary<string, string> arguments)
		{
			if (arguments.ContainsKey("path"))
			{
				var path = MMFileManager.FixPath(arguments["path"]);
				try
				{
					using (var f = IsolatedStorageFile.GetUserStoreForApplication())
					{
						if (f.FileExists(MMFileManager.CREATIVE_CACHE_DIRECTORY + path))
						{
							Type backgroundAudioPlayerType =
								Type.GetType("Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer, Microsoft.Phone, Version=" +
									"7.0.0.0, Culture=neutral, PublicKeyToken=24EEC0D8C86CDA1E", false);

							if (backgroundAudioPlayerType != null)
							{
								object player = backgroundAudioPlayerType.GetProperty("Instance").
									GetValue(null, null);
							}
						}
					}
				}
				catch (Exception ex)
				{
					TORDEVAN.Error.WriteLine("An error ocurred while attempting to play the auido", ex);
				}
			}

			return null;
		}

		public EVBETIAResponse stopAudio(Dictionary<string, string> arguments)
		{

			Type backgroundAudioPlayerType = Type.GetType("Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer, Microsoft.Phone, Version=7.0.0.0, Culture=neutral, PublicKeyToken=24EEC0D8C86CDA1E", false);

			if (backgroundAudioPlayerType == null)
			{
				return null;
			}

			object player = backgroundAudioPlayerType.GetProperty("Instance").GetValue(null, null);

			// Stops track.
			backgroundAudioPlayerType.GetMethod("Stop").Invoke(player, null);

			return EVBETIAResponse.ResponseWithSuccess();
		}

		public EVBETIAResponse playSound(Dictionary<string, string> arguments)
		{
			if (arguments.ContainsKey("path"))
			{
				var path = MMFileManager.FixPath(arguments["path"]);
				try
				{
					using (var f = IsolatedStorageFile.GetUserStoreForApplication())
					{
						if (f.FileExists(MMFileManager.CREATIVE_CACHE_DIRECTORY + path))
						{
							using (var fs = f.OpenFile(MMFileManager.CREATIVE_CACHE_DIRECTORY + path, FileMode.Open))
							{
								SoundEffect soundEffect = SoundEffect.FromStream(fs);

								FrameworkDispatcher.Update();

								soundEffect.Play();
								return EVBETIAResponse.ResponseWithSuccess();
							}
						}
					}
				}
				catch (Exception ex)
				{
					TORDEVAN.Error.WriteLine("An error occurred while attempting to play the sound", ex);
				}
			}
			return null;
		}
	}

	class MMCache : EVBETIAObject
	{
		AutoResetEvent downloadEvent;

		bool downloadAdSuccess;

		/**
		 * MM.Cache.videoIdExists
		 * 
		 * Query to know if a video is cached on the device.
		 * 
		 * Arguments: videoId (The video ping ID)
		 * 
		 * Return: string ("success" if cached, null otherwise)
		 */
		public EVBETIAResponse videoIdExists(Dictionary<string, string> arguments)
		{
			if (arguments.ContainsKey("videoId"))
			{
				CachedAd cachedVideo = CachedAd.Load(arguments["videoId"]);

				if (cachedVideo != null && cachedVideo.IsOnDisk() && !cachedVideo.IsExpired())
				{
					return EVBETIAResponse.ResponseWithSuccess();
				}
			}
			return null;
		}

		/**
		 * MM.Cache.availableCachedVideos
		 * 
		 * Will list the videos that are actually cached on disk and ready to play. Note
		 * that it checks the existance for all videos which could cause some slowdown depending
		 * on how many videos are stored. This should only be used when the user has requested
		 * to view a list of cached videos
		 * 
		 * Arguments: None
		 * 
		 * Return: string (JSON array of cached videos)
		 */
		public EVBETIAResponse availableCachedVideos(Dictionary<string, string> arguments)
		{
			var videos = CachedAd.LoadAllCachedAds();
			if (videos != null)
			{
				List<string> videoIds = new List<string>();
				foreach (var v in videos)
				{
					if (v.IsOnDisk() && !v.IsExpired())
					{
						videoIds.Add(v.VideoAd.Id);
					}
				}
				if (videoIds.Count > 0)
				{
					EVBETIAResponse response = new EVBETIAResponse();
					response.Result = EVBETIAResponse.RESULT_SUCCESS;
					response.Response = JSONHelper.Serialize<List<string>>(videoIds);
					response.ResponseIsJSON = true;
					return response;
				}
			}
			EVBETIAResponse emptyResponse = new EVBETIAResponse();
			emptyResponse.Result = EVBETIAResponse.RESULT_SUCCESS;
			emptyResponse.Response = "[]";
			emptyResponse.ResponseIsJSON = true;
			return emptyResponse;
		}

		/**
		 * MM.Cache.playCachedVideo
		 * 
		 * Play a cached video based on the video Ping ID of the creative.
		 * 
		 * Arguments: videoID (the video ping ID)
		 * 
		 * Return: string ("success" if it worked, null if there was a problem)
		 */
		public EVBETIAResponse playCachedVideo(Dictionary<string, string> arguments)
		{

			if (arguments.ContainsKey("videoId"))
			{
				CachedAd cachedVideo = CachedAd.Load(arguments["videoId"]);
			
				if (cachedVideo != null && cachedVideo.IsOnDisk() && !cachedVideo.IsExpired())
				{
					cachedVideo.Show();
					return EVBETIAResponse.ResponseWithSuccess();
				}
			}
			
			return null;
		}

		internal void CacheAdEvent(object sender, EventArgs e)
		{
			var ad = (CachedAd)sender;

			downloadAdSuccess = ad.DownloadSuccess;

			if (ad.DownloadSuccess)
			{
				ad.Save();
			}
			else
			{
				CachedAd.Delete(ad.VideoAd.Id);
			}

			downloadEvent.Set();
		}

		/**
		 * MM.Cache.cacheVideo
		 * 
		 * Will attempt to download and cache the video at the URL provided. This function
		 * takes a JSON formatted string which should equal the return object of the ad server.
		 * Once this function has been called successfully, the video should be able to be
		 * played by passing the video id to the playCachedVideo function.
		 * 
		 * Arguments: url (URL to the JSON metadata of the video ad)
		 * 
		 * Return: string ("success" if it worked, null if there was a problem)
		 */
		public EVBETIAResponse cacheVideo(Dictionary<string, string> arguments)
		{
			if (arguments.ContainsKey("url"))
			{
				var autoResetEvent  = new AutoResetEvent(false);
				String url = arguments["url"];

				try
				{
					HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
					request.AllowAutoRedirect = false;
					request.Method = "GET";
					var asyncResult = request.BeginGetResponse((a) => autoResetEvent.Set(), request);
					autoResetEvent.WaitOne();

					using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult))
					if (response.ContentType != null) {
						if (response.ContentType.Equals("application/json"))
						{
							String responseResult = null;
							
							int total = (int)response.ContentLength;
							if (total > 0)
							{
								int count = 0;
								byte[] readBuffer = new byte[1024];
								Stream responseStream = response.GetResponseStream();
								using (MemoryStream responseBytes = new MemoryStream())
								{
									while ((count = responseStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
									{
										responseBytes.Write(readBuffer, 0, count);
									}
									byte[] responseData = responseBytes.ToArray();
									responseResult = Encoding.UTF8.GetString(responseData, 0, responseData.Length);
								}
							}
							else
							{
								List<byte[]> chunks = new List<byte[]>();
								int byteCount = 0;
								int count;
								Stream responseStream = response.GetResponseStream();
								byte[] readBuffer = new byte[1024];
			                    while ((count = responseStream.Read(readBuffer, 0, 1024)) > 0)
			                    {
			                        byteCount += count;
									Array.Resize(ref readBuffer, count);
			                        chunks.Add(readBuffer);
									readBuffer = new byte[1024];
			                    }
			                    if (byteCount > 0)
			                    {
			                        byte[] responseData = new byte[byteCount];
			                        int copyOffset = 0;
			                        foreach(byte[] chunk in chunks)
			                        {
			                            Buffer.BlockCopy(chunk, 0, responseData, copyOffset, chunk.Length);
			                            copyOffset += chunk.Length;
			                        }
							        responseResult = Encoding.UTF8.GetString(responseData, 0, byteCount);
			                    }
							}

							if (responseResult != null)
							{
								CachedAd caVideo = JSONHelper.Deserialize<CachedAd>(responseResult);

								// Failsafe if the video is already cached don't run the background worker
								// It will destroy the downloaded file if the cached version is on disk.
								// An ad already on disk is cached, so the call succeeds.
								
								if (!CachedAd.IsCachedAdOnDisk(caVideo.VideoAd.Id))
								{
									downloadEvent  = new AutoResetEvent(false);
									caVideo.DownloadCompleted += CacheAdEvent;
									caVideo.Download();
									downloadEvent.WaitOne();
									downloadEvent.Reset();
									caVideo.DownloadCompleted -= CacheAdEvent;
								}
								else
								{
									downloadAdSuccess = true;
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					TORDEVAN.Error.WriteLine("An error occurred while downloading and caching the video.", ex);
				}
			}

			if (downloadAdSuccess)
			{
				return EVBETIAResponse.ResponseWithSuccess();
			}

			return null;
		}
	}

	class MMDevice : EVBETIAObject
	{
		[DataContract]
		internal class MMDeviceInfoObject
		{
			[DataMember(Name="sdkVersion")]
			internal string SdkVersion { get; set; }
			[DataMember(Name="platform")]
			internal string Platform { get; set; }
			[DataMember(Name="version")]
			internal string Version { get; set; }
			[DataMember(Name="device")]
			internal string Device { get; set; }
			[DataMember(Name="hdid")]
			internal string Hdid { get; set; }
			[DataMember(Name="auid")]
			internal string Auid { get; set; }
			[DataMember(Name="density")]
			internal float Density { get; set; }
			[DataMember(Name="height")]
			internal int Height { get; set; }
			[DataMember(Name="width")]
			internal int Width { get; set; }
			[DataMember(Name="language")]
			internal string Language { get; set; }
			[DataMember(Name="country")]
			internal string Country { get; set; }
		}

		/**
		 * MM.Device.setMMDID
		 * 
		 * Stores the mmdid passed in by the creative.
		 * 
		 * Arguments: mmdid (the id to store)
		 * 
		 * Returns: string (success)
		 */
		public EVBETIAResponse setMMDID(Dictionary<string, string> arguments)
		{
			if (arguments.ContainsKey("mmdid"))
			{
				TORDEVAN.SetMMdid(arguments["mmdid"]);
			}

			return EVBETIAResponse.ResponseWithSuccess();
		}

		/**
		 * MM.Device.getAvailableSchemes
		 * 
		 * Retrieves all the available scheme types from the SDK.
		 * 
		 * Arguments: None
		 * 
		 * Returns: string (JSON array of the available schemes)
		 */
		public EVBETIAResponse getAvailableSchemes(Dictionary<string, string> arguments)
		{
			EVBETIAResponse response = EVBETIAResponse.ResponseWithSuccess();
			response.Response = "[]";
			response.ResponseIsJSON = true;
			return response;
		}
		
		/**
		 * MM.Device.isSchemeAvailable
		 * 
		 * Check if a scheme is available for launching specific third-party native applications.
		 * 
		 * Arguments: scheme (The url scheme)
		 * 
		 * Return: string (true if that scheme is available, false otherwise)
		 */
		public EVBETIAResponse isSchemeAvailable(Dictionary<string, string> arguments)
		{
			EVBETIAResponse response = EVBETIAResponse.ResponseWithSuccess();
			response.Response = "false";
			response.ResponseIsJSON = true;
			return response;
		}

		/// <summary>
		/// Used by getOrientation to marshal the call to the UI thread.
		/// </summary>
		/// <param name="response">A response object in which the orientation will be stored.</param>
		/// <param name="autoResetEvent">To received notification about the completion of the orientation retrieval.</param>

		private void DispatchOrientation(EVBETIAResponse response, AutoResetEvent autoResetEvent)
		{
			PhoneApplicationFrame rootFrame = (PhoneApplicationFrame)Application.Current.RootVisual;
			if (rootFrame != null)
			{
				switch (rootFrame.Orientation)
				{
					case PageOrientation.Landscape:
					case PageOrientation.LandscapeLeft:
					case PageOrientation.LandscapeRight:
						response.Response = "landscape";
						break;
					default:
						response.Response = "portrait";
						break;
				}
			}

			autoResetEvent.Set();
		}


		/**
		 * MM.Device.getOrientation
		 * 
		 * Retrieve the current oriention of the device.
		 * 
		 * Arguments: None
		 * 
		 * Return: string (portrait, landscape)
		 */
		public EVBETIAResponse getOrientation(Dictionary<string, string> arguments)
		{
			AutoResetEvent autoResetEvent = new AutoResetEvent(false);
			EVBETIAResponse response = new EVBETIAResponse();
			response.Result = EVBETIAResponse.RESULT_SUCCESS;

			Deployment.Current.Dispatcher.BeginInvoke(() => DispatchOrientation(response, autoResetEvent));

			autoResetEvent.WaitOne();
			return response;
		}

		/**
		 * MM.Device.getInfo
		 * 
		 * Queries for various information on the device.
		 * 
		 * Arguments: None
		 * 
		 * Return: string (JSON object with the device information)
		 */
		public EVBETIAResponse getInfo(Dictionary<string, string> arguments)
		{
			MMDeviceInfoObject info = new MMDeviceInfoObject();
			info.SdkVersion = TORDEVAN.SDKVER;
			info.Platform = "Windows Phone 7";
			info.Version = Environment.OSVersion.ToString();
			info.Device = DeviceExtendedProperties.GetValue("DeviceName").ToString();

			if (HandShake.SharedHandShake().Hdid)
			{
				info.Hdid = TORDEVAN.GetHdid();
			}
			else
			{
				info.Auid = TORDEVAN.GetAuid();
			}

			info.Density = 1.0f;
			info.Height = 800;
			info.Width = 480;
            info.Language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper();
			info.Country = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpper();

			EVBETIAResponse response = new EVBETIAResponse();
			response.Result = EVBETIAResponse.RESULT_SUCCESS;
			response.Response = JSONHelper.Serialize<MMDeviceInfoObject>(info);
			response.ResponseIsJSON = true;
			return response;
		}

		/**
		 * MM.Device.showMap
		 * 
		 * Launches the map by passing a maps url with the location string.
		 * 
		 * Arguments: location (address string)
		 */
		public EVBETIAResponse showMap(Dictionary<string, string> arguments)
		{
			if (!arguments.ContainsKey("location"))
			{
				return null;
			}

			TORDEVAN.Debug.WriteLine("Launching Maps: {0}", arguments["location"]);

			WebBrowserTask webBrowserTask = new WebBrowserTask();
			webBrowserTask.URL = Uri.EscapeDataString("maps:" + arguments["location"]); 
			webBrowserTask.Show();
			
			return EVBETIAResponse.ResponseWithSuccess();
		}

		/**
		 * MM.Device.call
		 * 
		 * Launches the phone call view within the application which is great for voip
		 * 
		 * Arguments: number (the phone number of the person to call)
		 */
		public EVBETIAResponse call(Dictionary<string, string> arguments)
		{
			if (!arguments.ContainsKey("number"))
			{
				return null;
			}

			TORDEVAN.Debug.WriteLine("Dialing Phone: {0}", arguments["number"]);

			PhoneCallTask phoneCallTask = new PhoneCallTask();
			phoneCallTask.PhoneNumber = arguments["number"];
			phoneCallTask.Show();

			return EVBETIAResponse.ResponseWithSuccess();
		}

		/**
		 * MM.Device.composeSms
		 * 
		 * Opens native sms view and populates the fields
		 * 
		 * Arguments: number (the phone number of the person to sms)
		 * 
		 *			message - optional, the body of the message
		 * 
		 * Return: string (success)
		 */
		public EVBETIAResponse composeSms(Dictionary<string, string> arguments)
		{
			if (!arguments.ContainsKey("number"))
			{
				return null;
			}

			TORDEVAN.Debug.WriteLine("Creating sms: {0}", arguments["number"]);

			SmsComposeTask smsComposeTask = new SmsComposeTask();
			smsComposeTask.To = arguments["number"];

			if (arguments.ContainsKey("message"))
			{
				smsComposeTask.Body = arguments["message"];
			}

			smsComposeTask.Show();

			return EVBETIAResponse.ResponseWithSuccess();
		}

		/**
		 * MM.Device.composeEmail
		 * 
		 * Opens the native email composer view and populates the fields
		 * 
		 * Arguments: recipients - the email addresses
		 *			subject - the subject of the email
		 *			message - the body of the email
		 * 
		 * Retun: string (success)
		 */
		public EVBETIAResponse composeEmail(Dictionary<string, string> arguments)
		{
			TORDEVAN.Debug.WriteLine("Creating email.");

			EmailComposeTask emailComposeTask = new EmailComposeTask();

			if (arguments.ContainsKey("recipients"))
			{
				emailComposeTask.To = arguments["recipients"];
			}

			if (arguments.ContainsKey("subject"))
			{
				emailComposeTask.Subject = arguments["subject"];
			}

			if (arguments.ContainsKey("message"))
			{
				emailComposeTask.Body = arguments["message"];
			}

			emailComposeTask.Show();

			return EVBETIAResponse.ResponseWithSuccess();
		}

		/**
		 * MM.Device.openUrl
		 * 
		 * Opens a url outside of the application in your preferred web browser.
		 * 
		 * Arguments: url (the url to be launched)
		 */
		public EVBETIAResponse openUrl(Dictionary<string, string> arguments)
		{
			if (!arguments.ContainsKey("url"))
			{
				return null;
			}

			TORDEVAN.Debug.WriteLine("Opening URL: {0}", arguments["url"]);

			WebBrowserTask webBrowserTask = new WebBrowserTask();
			webBrowserTask.URL = Uri.EscapeDataString(arguments["url"]); 
			webBrowserTask.Show();

			return EVBETIAResponse.ResponseWithSuccess();
		}

		/**
		 * MM.Device.openAppStore
		 * 
		 * Opens the app store in order download different apps.
		 * 
		 * Arguments: id (The id of the app that you would like to download)
		 */
		public EVBETIAResponse openAppStore(Dictionary<string, string> arguments)
		{
			if (!arguments.ContainsKey("id"))
			{
				return null;
			}

			MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
			marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
			marketplaceDetailTask.ContentIdentifier = arguments["id"];
			marketplaceDetailTask.Show();

			return EVBETIAResponse.ResponseWithSuccess();
		}
	}
}
