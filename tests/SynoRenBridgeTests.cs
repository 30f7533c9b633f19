/*
 * Tests the JavaScript bridge of the overlay that opens when a banner ad is clicked. Each test
 * posts a notice of the form tordevan.Class.method?args&callback=name to the overlay browser,
 * waits for the SDK to eval a script that calls that callback, and checks the JSON it passes. The
 * constructor opens the overlay, so every test starts with an overlay open. The answered field is
 * state shared by the helpers: Call reads eval scripts in order and advances it, and Unanswered
 * checks that no eval appeared past it. Besides the JSON, tests check the effects on the phone
 * host's tasks, message boxes, vibrations, media library and frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Devices;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using SynoRen.WP7.SDK;
using Xunit;

namespace Tests
{
    /// <summary>The overlay's page calling the SDK's JavaScript bridge.</summary>
    public class SynoRenBridgeTests : OverlayApp
    {
        /// <summary>
        /// Number of eval scripts Call has already read. It is also the index of the next answer to
        /// read.
        /// </summary>
        private int answered;

        public SynoRenBridgeTests()
        {
            // Sets overlay and overlayBrowser, which every helper here needs.
            Click();
        }

        /// <summary>Calls the bridge as the page does and returns what the callback got.</summary>
        private string Call(string call, string callback = "answer")
        {
            overlayBrowser.Notify("http://tordevan." + call + (call.Contains("?") ? "&" : "?") + "callback=" + callback);
            // The answer has arrived only once the eval count passes the number already read. On
            // timeout the test fails with the call's text.
            Assert.True(PhoneHost.WaitFor(() => Scripts(overlayBrowser).Count(c => c[0] == "eval") > answered), "no answer to " + call);
            // Reads the eval at index answered and then increments it, so successive calls read
            // successive answers. This holds because each call waits for its own answer before the
            // next is sent.
            string eval = Scripts(overlayBrowser).Where(c => c[0] == "eval").ElementAt(answered++)[1];
            Assert.StartsWith(callback + "(", eval);
            // Strips the callback name, its "(" and the final ")". For "answer({...})" the
            // callback length is 6, so the substring starts at 7 and is 8 characters shorter than
            // the eval, leaving "{...}".
            return eval.Substring(callback.Length + 1, eval.Length - callback.Length - 2);
        }

        /// <summary>
        /// The response is inserted raw. String responses must therefore carry their own quotes, as
        /// in "\"Success.\"", while arrays and booleans such as "[]" and "false" go in bare.
        /// </summary>
        private static string Success(string className, string call, string response)
        {
            return "{\"class\":\"" + className + "\",\"call\":\"" + call + "\",\"result\":\"1\",\"response\":" + response + "}";
        }

        /// <summary>
        /// Posts a notice that must get no answer. It waits for idle, sleeps 200 ms so late work
        /// can post, and waits for idle again before checking that the eval count has not grown
        /// past answered.
        /// </summary>
        private void Unanswered(string notice)
        {
            overlayBrowser.Notify(notice);
            PhoneHost.WaitIdle();
            System.Threading.Thread.Sleep(200);
            PhoneHost.WaitIdle();
            Assert.Equal(answered, Scripts(overlayBrowser).Count(c => c[0] == "eval"));
        }

        [Fact]
        public void DeviceAnswersItsInfoOrientationAndSchemesAndStoresTheMmdid()
        {
            string info = Call("MMDevice.getInfo?x=1");
            Assert.StartsWith("{\"class\":\"MMDevice\",\"call\":\"getInfo\",\"result\":\"1\",\"response\":{", info);
            Assert.Contains("\"device\":\"StandInPhone\"", info);
            Assert.Contains("\"hdid\":\"mmh_", info);
            Assert.Contains("\"width\":480", info);

            // A successful setMMDID also stores the value under the key mmdid.
            Assert.Equal(Success("MMDevice", "setMMDID", "\"Success.\""), Call("MMDevice.setMMDID?mmdid=id-42"));
            Assert.True(Saved("mmdid", "id-42"));
            Assert.Equal(Success("MMDevice", "getOrientation", "\"portrait\""), Call("MMDevice.getOrientation?x=1"));
            // An unknown scheme answers false, and the list of available schemes is empty.
            Assert.Equal(Success("MMDevice", "isSchemeAvailable", "false"), Call("MMDevice.isSchemeAvailable?scheme=foo"));
            Assert.Equal(Success("MMDevice", "getAvailableSchemes", "[]"), Call("MMDevice.getAvailableSchemes?x=1"));
        }

        [Fact]
        public void DeviceStartsThePhoneTasksAndAnswersAnErrorWithoutTheArgument()
        {
            // Each phone call starts the matching phone task. The test reads that task's
            // properties to check that the arguments reached it.
            Assert.Equal(Success("MMDevice", "call", "\"Success.\""), Call("MMDevice.call?number=5550100"));
            Assert.Equal("5550100", Task<PhoneCallTask>().PhoneNumber);
            Call("MMDevice.composeSms?number=5550101&message=Hi");
            Assert.Equal("Hi", Task<SmsComposeTask>().Body);
            // The escaped "%40" in recipients arrives as "@".
            Call("MMDevice.composeEmail?recipients=a%40b.example&subject=S&message=M");
            Assert.Equal(new[] { "a@b.example", "S", "M" }, new[] { Task<EmailComposeTask>().To, Task<EmailComposeTask>().Subject, Task<EmailComposeTask>().Body });
            Call("MMDevice.openUrl?url=http%3A%2F%2Fadvertiser.example%2F");
            // The query is decoded when parsed, but the task's URL holds the address escaped
            // again.
            Assert.Equal(Uri.EscapeDataString("http://advertiser.example/"), Task<WebBrowserTask>().URL);
            Call("MMDevice.showMap?location=Berlin");
            // showMap puts "maps:" in front of the location and then escapes the result, just as
            // openUrl does.
            Assert.Equal(Uri.EscapeDataString("maps:Berlin"), Task<WebBrowserTask>().URL);
            Call("MMDevice.openAppStore?id=app-7");
            Assert.Equal("app-7", Task<MarketplaceDetailTask>().ContentIdentifier);

            // Without its number argument, call answers result "0" with a generic message that
            // names the class and method.
            Assert.Equal("{\"class\":\"MMDevice\",\"call\":\"call\",\"result\":\"0\",\"response\":\"An unknown error occurred while executing MMDevice.call\"}",
                Call("MMDevice.call?x=1"));
        }

        [Fact]
        public void NotificationAlertsWithTheUsersChoiceAndVibrates()
        {
            // Cancel is set so the alert reports the user's choice. The finally block restores OK
            // so a failed assertion does not leak into later tests.
            MessageBox.Answer = MessageBoxResult.Cancel;
            try
            {
                Assert.Equal("{\"class\":\"MMNotification\",\"call\":\"alert\",\"result\":\"1\",\"response\":\"0\"}", Call("MMNotification.alert?title=T&message=Sure%3F"));
            }
            finally
            {
                MessageBox.Answer = MessageBoxResult.OK;
            }
            // The last message box records the message, the title and the button set, in that
            // order.
            Assert.Equal(new[] { "Sure?", "T", "OKCancel" }, MessageBox.Shown.Last());

            // Only vibrations added after this count are compared, so a duration of 2 must give
            // exactly one 2-second vibration.
            int vibrations = VibrateController.Vibrations.Count;
            Call("MMNotification.vibrate?duration=2");
            Assert.True(PhoneHost.WaitFor(() => VibrateController.Vibrations.Skip(vibrations).SequenceEqual(new[] { TimeSpan.FromSeconds(2) })));
        }

        [Fact]
        public void CacheListsCachesAndPlaysVideos()
        {
            Assert.Equal(Success("MMCache", "availableCachedVideos", "[]"), Call("MMCache.availableCachedVideos?x=1"));
            // Caching the same URL twice succeeds both times, but the list that follows still
            // holds a single id.
            Assert.Equal(Success("MMCache", "cacheVideo", "\"Success.\""), Call("MMCache.cacheVideo?url=" + Uri.EscapeDataString("http://ads.adserver.example/creative/video-1.json")));
            Assert.Equal(Success("MMCache", "cacheVideo", "\"Success.\""), Call("MMCache.cacheVideo?url=" + Uri.EscapeDataString("http://ads.adserver.example/creative/video-1.json")));
            Assert.Equal(Success("MMCache", "availableCachedVideos", "[\"video-1\"]"), Call("MMCache.availableCachedVideos?x=1"));
            Assert.Equal(Success("MMCache", "videoIdExists", "\"Success.\""), Call("MMCache.videoIdExists?videoId=video-1"));
            // An id that was never cached answers result "0".
            Assert.Contains("\"result\":\"0\"", Call("MMCache.videoIdExists?videoId=video-9"));

            Assert.Equal(Success("MMCache", "playCachedVideo", "\"Success.\""), Call("MMCache.playCachedVideo?videoId=video-1"));
            // Playing a cached video navigates the frame to another page. The overlay popup stays
            // open but is shifted sideways, so its HorizontalOffset is not zero.
            Assert.True(PhoneHost.WaitFor(() => PhoneHost.Frame.Content.GetType().Name == "CachedVideoPage"));
            Assert.NotEqual(0, OpenPopups().Single(p => p.Name == "OverlayPopup").HorizontalOffset);

            // A call that needs no arguments comes without a query.
            overlayBrowser.Notify("http://tordevan.MMInterstitial.close");
            // Closing returns the frame to the app's page.
            Assert.True(PhoneHost.WaitFor(() => PhoneHost.Frame.Content == Page));
        }

        [Fact]
        public void MediaUsesTheCachedFilesAndThePhonesChoosers()
        {
            // Caches video-1 so the cached files that later media calls use exist.
            Call("MMCache.cacheVideo?url=" + Uri.EscapeDataString("http://ads.adserver.example/creative/video-1.json"));
            Assert.Equal(Success("MMMedia", "isSourceTypeAvailable", "\"Success.\""), Call("MMMedia.isSourceTypeAvailable?sourceType=Camera"));
            Assert.Equal(Success("MMMedia", "availableSourceTypes", "[\"Camera\",\"Photo Library\"]"), Call("MMMedia.availableSourceTypes?x=1"));

            // The chooser returns these bytes, and the response carries them encoded as text. The
            // value is cleared in finally, so the Photo Library call that follows has no photo and
            // answers result "0".
            PhoneHost.ChosenPhoto = new byte[] { 1, 2, 3 };
            try
            {
                Assert.Equal("{\"class\":\"MMMedia\",\"call\":\"getPicture\",\"result\":\"1\",\"response\":\"AQID\"}", Call("MMMedia.getPicture?sourceType=Camera"));
            }
            finally
            {
                PhoneHost.ChosenPhoto = null;
            }
            Assert.Contains("\"result\":\"0\"", Call("MMMedia.getPicture?sourceType=Photo%20Library"));

            // The path argument is relative to the cache folder. The bytes saved under the title
            // must equal the cached file's bytes.
            byte[] image = File.ReadAllBytes(Path.Combine(PhoneHost.StorageFolder, "SynoRenCache", "video-1", "button-1.png"));
            Call("MMMedia.writeToPhotoLibrary?path=video-1%2Fbutton-1.png&title=Offer");
            Assert.Equal(image, MediaLibrary.SavedPictures.Last(p => p.Key == "Offer").Value);
            Assert.Equal(Success("MMMedia", "playVideo", "\"Success.\""), Call("MMMedia.playVideo?path=video-1%2Fvideo.mp4"));
            // playVideo plays the cached file from the app's data storage.
            Assert.Equal(MediaLocationType.Data, Task<MediaPlayerLauncher>().Location);
            int sounds = SoundEffect.Played.Count;
            Call("MMMedia.playSound?path=video-1%2Fbutton-2.png");
            // Each playSound call adds exactly one played sound.
            Assert.Equal(sounds + 1, SoundEffect.Played.Count);
        }

        [Fact]
        public void InterstitialShowNavigatesTheOpenOverlay()
        {
            Call("MMInterstitial.show?url=" + Uri.EscapeDataString("http://advertiser.example/next"));
            // show navigates the overlay that is already open to the given URL.
            Assert.True(PhoneHost.WaitFor(() => new Uri("http://advertiser.example/next").Equals(overlayBrowser.Source)));
        }

        [Fact]
        public void BadCallbacksAndUnknownCallsGetNoAnswerAndBridgeNavigationsAreServed()
        {
            // A callback containing parentheses is refused. Unknown classes and methods also get
            // no answer.
            Unanswered("http://tordevan.MMDevice.getInfo?callback=alert(1)");
            Unanswered("http://tordevan.MMNoSuchClass.getInfo?callback=answer");
            Unanswered("http://tordevan.MMDevice.noSuchMethod?callback=answer");

            // A real navigation to a bridge URL is still served with one answer. The browser's
            // Source stays on Landing, so the navigation itself is not followed.
            overlayBrowser.Navigate(new Uri("http://tordevan.MMDevice.getOrientation?callback=answer"));
            Assert.True(PhoneHost.WaitFor(() => Scripts(overlayBrowser).Count(c => c[0] == "eval") == 1));
            Assert.Equal(Landing, overlayBrowser.Source);
        }
    }
}
