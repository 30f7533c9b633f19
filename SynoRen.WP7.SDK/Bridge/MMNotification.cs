/*
 * Bridge handlers for a message box and vibration. alert posts an OK/Cancel box to the UI
 * dispatcher and blocks the calling thread on an event until the user answers, so it must run off
 * the UI thread, as MMCommand arranges. vibrate parses a duration in seconds and starts the
 * vibration asynchronously.
 */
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
            // Missing title or message arguments show as empty text.
            if(arguments.ContainsKey("title")) title = arguments["title"];
            if(arguments.ContainsKey("message")) message = arguments["message"];

            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                MessageBoxResult ret = MessageBox.Show(message, title, MessageBoxButton.OKCancel);
                response.Result = EVBETIAResponse.RESULT_SUCCESS;
                // OK reports "1" and Cancel reports "0".
                response.Response = ret == MessageBoxResult.OK ? "1": "0";
                autoResetEvent.Set();
            });
            // Returns only after the dispatcher callback has filled the response and signalled.
            autoResetEvent.WaitOne();
            return response;
        }
        
        public EVBETIAResponse vibrate(Dictionary<string, string> arguments)
        {
            int duration;
            // A missing or non-integer duration returns null, which Run reports as an error.
            if(!arguments.ContainsKey("duration") || !int.TryParse(arguments["duration"], out duration))
                return null;
                        

            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                try {
                    // The duration counts seconds, so "2" vibrates for two seconds; a rejected
                    // range is logged instead of thrown.
                    VibrateController.Default.Start(TimeSpan.FromSeconds(duration) );
                } catch (ArgumentOutOfRangeException) {
                    TORDEVAN.Debug.WriteLine("SynoRen: Vibration duration out of range: {0}", duration);
                }
            });
            // Success is returned before the vibration has started.
            return EVBETIAResponse.ResponseWithSuccess();
        }
    }
}
