// The host's part: starts the stand-in phone with a page and the stand-in ad server, places the
// libraries' views the way an app does, and prints what comes back.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using CYNOVIA.Phone.Ads.Provider;
using SynoRen.WP7.SDK;

class Program
{
    static void Main()
    {
        // The ad server runs for the whole program and is disposed when Main ends.
        using (AdServer.AdServer server = AdServer.AdServer.Start())
        {
            // Web requests that use the default proxy are sent to the ad server's address.
            WebRequest.DefaultWebProxy = new WebProxy(server.Address);
            // A new folder named by a fresh Guid on each run, so nothing stored in an earlier run
            // is found again.
            PhoneHost.StorageFolder = Path.Combine(Path.GetTempPath(), "phone-example", Guid.NewGuid().ToString("N"));
            // UI objects are built inside PhoneHost.Invoke, which returns the built value; the
            // grid becomes the page's content before the page starts.
            Grid layout = PhoneHost.Invoke(() => new Grid());
            PhoneHost.Start(PhoneHost.Invoke(() => new PhoneApplicationPage { Content = layout }));

            TORDEVAN.MMAdEvents += (sender, e) => Console.WriteLine("SynoRen event: " + e.Type + (e.Exception != null ? " (" + e.Exception.Code + ")" : ""));

            Console.WriteLine("-- SynoRen banner");
            // The view is made and placed in the page's grid in the same UI-thread call.
            MMBannerAdView banner = PhoneHost.Invoke(() => { MMBannerAdView view = new MMBannerAdView { Width = 480, Height = 60 }; layout.Children.Add(view); return view; });
            PhoneHost.Invoke(() => banner.GetAd("banner",
                view => Console.WriteLine("banner: ad shown"),
                (view, error) => Console.WriteLine("banner: failed, " + error.Code)));
            // The pauses give the asynchronous requests time to finish before the next step reads
            // their results.
            Thread.Sleep(1000);
            TORDEVAN.JSEvent += (sender, e) => Console.WriteLine("banner script log: " + sender);
            // The banner's browser is found by name, so that messages can be sent to it the way
            // the ad's page sends them.
            WebBrowser bannerBrowser = PhoneHost.Invoke(() => (WebBrowser)banner.FindName("MMAdViewBrowser"));
            // The part of the message before the colon names the action and the rest is its
            // argument.
            bannerBrowser.Notify("log:the ad's script ran");
            bannerBrowser.Notify("shouldOpen:http://ads.adserver.example/click/tel");
            Thread.Sleep(1000);
            PrintTasks();

            Console.WriteLine("-- SynoRen overlay and JavaScript bridge");
            bannerBrowser.Notify("shouldShowTitlebar:true");
            bannerBrowser.Notify("overlayTitle:Our offer");
            bannerBrowser.Notify("shouldOpen:http://ads.adserver.example/click/landing");
            Thread.Sleep(1000);
            // The overlay's browser is reached through the open popup named OverlayPopup; Single
            // throws unless exactly one such popup is open.
            WebBrowser overlayBrowser = PhoneHost.Invoke(() => (WebBrowser)Popup.OpenPopups.Single(p => p.Name == "OverlayPopup").FindName("MMOverlayViewBrowser"));
            Console.WriteLine("overlay open: " + TORDEVAN.IsOverlayOpen + ", showing " + overlayBrowser.Source);
            // Each bridge call goes out as a URL on the tordevan host and names show as its
            // callback, with a 300 ms pause after each.
            foreach (string call in new[] { "MMDevice.getInfo?callback=show", "MMDevice.getOrientation?callback=show", "MMNotification.alert?title=Offer&message=Continue%3F&callback=show", "MMDevice.call?number=5550100&callback=show" })
            {
                Console.WriteLine("the overlay's page calls http://tordevan." + call);
                overlayBrowser.Notify("http://tordevan." + call);
                Thread.Sleep(300);
            }
            // The bridge replies by running script in the page, so the eval calls hold its
            // answers.
            PhoneHost.Invoke(() => { foreach (string[] script in overlayBrowser.ScriptCalls.Where(c => c[0] == "eval")) Console.WriteLine("bridge answers: " + script[1]); });
            PrintTasks();
            Console.WriteLine("the user presses Back");
            PhoneHost.PressBack();
            Thread.Sleep(300);
            Console.WriteLine("overlay open: " + TORDEVAN.IsOverlayOpen);

            Console.WriteLine("-- SynoRen interstitial");
            MMInterstitialAd interstitial = PhoneHost.Invoke(() => new MMInterstitialAd());
            // Availability and Display are checked at once, inside the success callback.
            PhoneHost.Invoke(() => interstitial.Fetch("interstitial",
                view => Console.WriteLine("interstitial: fetched, available " + interstitial.IsAdAvailable() + ", displayed " + interstitial.Display()),
                (view, error) => Console.WriteLine("interstitial: failed, " + error.Code)));
            Thread.Sleep(1000);

            Console.WriteLine("-- SynoRen cached video ad");
            MMInterstitialAd videoAd = PhoneHost.Invoke(() => new MMInterstitialAd());
            PhoneHost.Invoke(() => videoAd.Fetch("video",
                view => Console.WriteLine("video ad: fetched, available " + videoAd.IsAdAvailable()),
                (view, error) => Console.WriteLine("video ad: failed, " + error.Code)));
            Thread.Sleep(1000);
            // Display runs on the UI thread and moves the frame to the video page; the pause lets
            // that navigation finish.
            Console.WriteLine("video ad: displayed " + PhoneHost.Invoke(() => videoAd.Display()));
            Thread.Sleep(300);
            Console.WriteLine("the frame shows " + PhoneHost.Invoke(() => PhoneHost.Frame.Content.GetType().Name));
            // Waits for the video to play to its end; the frame's content then shows whether the
            // player stayed open.
            Thread.Sleep(1500);
            Console.WriteLine("the video ended; the frame shows " + PhoneHost.Invoke(() => PhoneHost.Frame.Content.GetType().Name) + " with its leave-behind button; the user taps it");
            PhoneHost.Invoke(() => ((Canvas)((PhoneApplicationPage)PhoneHost.Frame.Content).FindName("ButtonCanvas")).Children[1].Tap());
            Thread.Sleep(500);
            PrintTasks();
            Console.WriteLine("the user presses Back");
            PhoneHost.PressBack();
            Console.WriteLine("the frame shows " + PhoneHost.Invoke(() => PhoneHost.Frame.Content.GetType().Name));
            // A second Display on the same ad reports its reason through the out exception, whose
            // code is printed.
            PhoneHost.Invoke(() => { MMException again; videoAd.Display(out again); Console.WriteLine("video ad: displayed again? " + again.Code); });
            Thread.Sleep(500);

            Console.WriteLine("-- Conversion tracking");
            // The same goal is tracked twice, so the output shows how a repeat is handled.
            TORDEVAN.TrackConversion("goal-1");
            TORDEVAN.TrackConversion("goal-1");
            Thread.Sleep(1000);

            Console.WriteLine("-- wellaLin banner");
            // Handlers are attached before the view joins the layout.
            wellaLin.MMAdView wellaLinBanner = PhoneHost.Invoke(() => new wellaLin.MMAdView { Apid = "wellalin" });
            wellaLinBanner.MMAdSuccess += (s, e) => Console.WriteLine("wellaLin: MMAdSuccess");
            wellaLinBanner.MMAdFailure += (s, e) => Console.WriteLine("wellaLin: MMAdFailure");
            PhoneHost.Invoke(() => layout.Children.Add(wellaLinBanner));
            Thread.Sleep(1000);

            Console.WriteLine("-- The app's ad rotator");
            // Eight providers are run one after another through the same steps, each with settings
            // that choose its outcome.
            Rotate(layout, PhoneHost.Invoke(() => new CYNOVIA.Phone.Ads.SynoRen.SynoRenAdProvider { Apid = "banner" }));
            Rotate(layout, PhoneHost.Invoke(() => new CYNOVIA.Phone.Ads.SynoRen.SynoRenAdProvider { Apid = "unknown-apid" }));
            Rotate(layout, new CYNOVIA.Phone.Ads.InnerActive.InnerActiveAdProvider { IsTest = true, CountryCode = "DE" });
            Rotate(layout, new CYNOVIA.Phone.Ads.AdDuplex.AdDuplexAdProvider { App = "example-app" });
            Rotate(layout, new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider { AdUnit = "nofill" });
            Rotate(layout, new CYNOVIA.Phone.Ads.AdMob.AdMobAdProvider { AdUnit = "example-unit" });
            Rotate(layout, new CYNOVIA.Phone.Ads.MobFox.MobFoxAdProvider { Publisher = "example-publisher" });
            Rotate(layout, new CYNOVIA.Phone.Ads.PubCenter.PubCenterAdProvider { IsTest = true });
            // Waits until the host has no work left before the server is disposed.
            PhoneHost.WaitIdle();
        }
    }

    /// <summary>What the rotator does with each provider: listen, ask for a banner, place it, tap it, clean up.</summary>
    static void Rotate(Grid layout, BaseAdProvider provider)
    {
        // Handlers are attached before ProvideAd, so events raised once the banner loads are
        // caught.
        provider.NewAd += (s, e) => Console.WriteLine(provider.Name + ": NewAd");
        provider.NoAd += (s, e) => Console.WriteLine(provider.Name + ": NoAd");
        provider.AdError += (s, e) => Console.WriteLine(provider.Name + ": AdError, " + e.Exception.Message);
        provider.AdEngaged += (s, e) => Console.WriteLine(provider.Name + ": AdEngaged");
        // The banner is created and placed in one UI-thread call and then returned to this thread
        // for the tap.
        System.Windows.FrameworkElement banner = PhoneHost.Invoke(() => { System.Windows.FrameworkElement b = provider.ProvideAd(); layout.Children.Add(b); return b; });
        Thread.Sleep(500);
        Console.WriteLine(provider.Name + ": the user taps the " + banner.GetType().Name);
        PhoneHost.Invoke(banner.Tap);
        // WaitIdle lets the tap's events print before Clean ends this provider's turn.
        PhoneHost.WaitIdle();
        provider.Clean();
    }

    static void PrintTasks()
    {
        // Reading and clearing happen under the lock; the clear means each task is printed only
        // once.
        lock (PhoneHost.Tasks)
        {
            foreach (object task in PhoneHost.Tasks)
                Console.WriteLine("phone task started: " + task.GetType().Name);
            PhoneHost.Tasks.Clear();
        }
    }
}
