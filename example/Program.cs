// The host's part: starts the stand-in phone with a page and the stand-in ad server, places the
// libraries' views the way an app does, and prints what comes back.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using SynoRen.WP7.SDK;

class Program
{
    static void Main()
    {
        using (AdServer.AdServer server = AdServer.AdServer.Start())
        {
            WebRequest.DefaultWebProxy = new WebProxy(server.Address);
            PhoneHost.StorageFolder = Path.Combine(Path.GetTempPath(), "phone-example", Guid.NewGuid().ToString("N"));
            Grid layout = PhoneHost.Invoke(() => new Grid());
            PhoneHost.Start(PhoneHost.Invoke(() => new PhoneApplicationPage { Content = layout }));

            TORDEVAN.MMAdEvents += (sender, e) => Console.WriteLine("SynoRen event: " + e.Type + (e.Exception != null ? " (" + e.Exception.Code + ")" : ""));

            Console.WriteLine("-- SynoRen banner");
            MMBannerAdView banner = PhoneHost.Invoke(() => { MMBannerAdView view = new MMBannerAdView { Width = 480, Height = 60 }; layout.Children.Add(view); return view; });
            PhoneHost.Invoke(() => banner.GetAd("banner",
                view => Console.WriteLine("banner: ad shown"),
                (view, error) => Console.WriteLine("banner: failed, " + error.Code)));
            Thread.Sleep(1000);
            TORDEVAN.JSEvent += (sender, e) => Console.WriteLine("banner script log: " + sender);
            WebBrowser bannerBrowser = PhoneHost.Invoke(() => (WebBrowser)banner.FindName("MMAdViewBrowser"));
            bannerBrowser.Notify("log:the ad's script ran");
            bannerBrowser.Notify("shouldOpen:http://ads.adserver.example/click/tel");
            Thread.Sleep(1000);
            PrintTasks();

            Console.WriteLine("-- SynoRen interstitial");
            MMInterstitialAd interstitial = PhoneHost.Invoke(() => new MMInterstitialAd());
            PhoneHost.Invoke(() => interstitial.Fetch("interstitial",
                view => Console.WriteLine("interstitial: fetched, available " + interstitial.IsAdAvailable() + ", displayed " + interstitial.Display()),
                (view, error) => Console.WriteLine("interstitial: failed, " + error.Code)));
            Thread.Sleep(1000);

            Console.WriteLine("-- Conversion tracking");
            TORDEVAN.TrackConversion("goal-1");
            TORDEVAN.TrackConversion("goal-1");
            Thread.Sleep(1000);

            Console.WriteLine("-- wellaLin banner");
            wellaLin.MMAdView wellaLinBanner = PhoneHost.Invoke(() => new wellaLin.MMAdView { Apid = "wellalin" });
            wellaLinBanner.MMAdSuccess += (s, e) => Console.WriteLine("wellaLin: MMAdSuccess");
            wellaLinBanner.MMAdFailure += (s, e) => Console.WriteLine("wellaLin: MMAdFailure");
            PhoneHost.Invoke(() => layout.Children.Add(wellaLinBanner));
            Thread.Sleep(1000);
            PhoneHost.WaitIdle();
        }
    }

    static void PrintTasks()
    {
        lock (PhoneHost.Tasks)
        {
            foreach (object task in PhoneHost.Tasks)
                Console.WriteLine("phone task started: " + task.GetType().Name);
            PhoneHost.Tasks.Clear();
        }
    }
}
