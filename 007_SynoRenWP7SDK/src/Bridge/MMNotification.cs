using System;
using System.Collections.Generic;
using System.Windows;
using SynoRen.WP7.SDK.Bridge;
using Microsoft.Phone.Controls;
using System.Threading;
using Microsoft.Devices;
using Microsoft.Phone.Shell;
using System.Device.Location;

namespace SynoRen.WP7.SDK.Bridge
{
    class MMNotification : EVBETIAObject {
        public EVBETIAResponse alert(Dictionary<string, string> arguments)
        {
            string title = "";
            string message = "";
            EVBETIAResponse response = new EVBETIAResponse();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if(arguments.ContainsKey("title")) title = arguments["title"];
            if(arguments.ContainsKey("message")) message = arguments["message"];

            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                MessageBoxResult ret = MessageBox.Show(message, title, MessageBoxButton.OKCancel);
                response.Result = 1;
                response.Response = ret == MessageBoxResult.OK ? "1": "0";
                autoResetEvent.Set();
            });
            autoResetEvent.WaitOne();
            return response;
        }
        
        public EVBETIAResponse vibrate(Dictionary<string, string> arguments)
        {
            if(!arguments.ContainsKey("duration"))
                return null;
                        

            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                VibrateController.Default.Start(TimeSpan.FromSeconds(int.Parse(arguments["duration"])) );
            });
            return EVBETIAResponse.ResponseWithSuccess();
        }
    }
}
