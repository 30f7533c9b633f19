/*
 * Turns browser navigations and command strings whose host begins with "tordevan." into reflective
 * method calls on handler classes in this namespace. The constructor reads the class and method
 * names from the last two dot-separated host segments and the query string into an argument
 * dictionary, then finds a public method taking that dictionary. WebBrowserNavigating and
 * RunCommand each build a command and start Run on a new thread. Run calls the method on a new
 * instance and, when a valid callback argument was given, evals that callback with the JSON
 * response on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SynoRen.WP7.SDK.Bridge;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Phone.Controls;
using System.Threading;
using Microsoft.Devices;
using Microsoft.Phone.Shell;
using System.Device.Location;

namespace SynoRen.WP7.SDK.Bridge
{
    class MMCommand
    {
        WebBrowser webBrowser;
        Type type;
        MethodInfo method;
        String callback;
        Dictionary<string, string> arguments;

        /// <summary>
        /// Matches a dotted JavaScript name with optional numeric indexes, such as
        /// "app.handlers[0].done", and rejects parentheses, spaces and quotes, so the eval string
        /// built in Run can only name a function.
        /// </summary>
        private static readonly Regex CallbackNamePattern = new Regex(@"^[A-Za-z_$][A-Za-z0-9_$]*(\[[0-9]+\])*(\.[A-Za-z_$][A-Za-z0-9_$]*(\[[0-9]+\])*)*$");

        private static bool IsCallbackName(string name)
        {
            return name != null && CallbackNamePattern.IsMatch(name);
        }

        private MMCommand(WebBrowser webBrowser, Uri uri)
        {
            this.webBrowser = webBrowser;

            try
            {
                //Slice off the tordevan. host.  It's just there to make firewall filtering easier.
                string strippedUri = uri.OriginalString.Substring("http://tordevan.".Length, uri.Host.Length - "tordevan.".Length);
                string[] components = strippedUri.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // With fewer than two segments, type and method stay null and Run does nothing.
                if (components.Length < 2)
                    return;

                // Only the last two segments count, so any earlier host segments are ignored.
                string className = components[components.Length - 2];
                string methodName = components[components.Length - 1];




                arguments = new Dictionary<string, string>();
                // The leading "?" is dropped before splitting, and empty pairs such as those from
                // "&&" are removed.
                string[] queryStringPairs = (uri.Query.Length > 0 ? uri.Query.Substring(1) : "").Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string queryStringPair in queryStringPairs)
                {
                    string[] queryStringKV = queryStringPair.Split("=".ToCharArray(), 2);
                    // Pairs without "=" are skipped; splitting into at most two parts keeps any
                    // further "=" inside the value.
                    if (queryStringKV.Length < 2)
                        continue;

                    // A key repeated after unescaping makes Add throw; the catch below then leaves
                    // type unset, so the call never runs.
                    arguments.Add(Uri.UnescapeDataString(queryStringKV[0]), Uri.UnescapeDataString(queryStringKV[1]));
                    // The raw key is matched case-insensitively, while the stored callback is the
                    // unescaped value.
                    if (queryStringKV[0].Equals("callback", StringComparison.OrdinalIgnoreCase))
                        callback = Uri.UnescapeDataString(queryStringKV[1]);
                }

                // Only classes in this namespace are found, for example
                // "SynoRen.WP7.SDK.Bridge.MMNotification".
                type = Type.GetType(GetType().Namespace + '.' + className);
                if (type != null)
                    method = type.GetMethod(methodName, new Type[] { this.arguments.GetType() });
                else
                    TORDEVAN.Warn.WriteLine("The class {0} could not be found", className);
            }
            catch (Exception ex)
            {
                TORDEVAN.Error.WriteLine("Exception while executing javascript call " + uri, ex);
            }
        }

        /// <summary>
        /// Handlers such as alert block until the user answers, so the work runs on its own thread,
        /// and cancelling keeps the browser on its current page.
        /// </summary>
        internal static void WebBrowserNavigating(object sender, NavigatingEventArgs args)
        {
            if (!args.Uri.Host.StartsWith("tordevan."))
                return;

            //Start processing the navigating thread.
            new Thread(new MMCommand((WebBrowser)sender, args.Uri).Run).Start();

            args.Cancel = true;
        }

        /// <summary>
        /// Works like a navigation from a string; returns false for non-bridge hosts, and an
        /// unparsable string makes the Uri constructor throw.
        /// </summary>
        internal static bool RunCommand(WebBrowser webBrowser, String commandString)
        {
            Uri uri = new Uri(commandString);
            if (!uri.Host.StartsWith("tordevan."))
                return false;

            //Start processing the navigating thread.
            new Thread(new MMCommand(webBrowser, uri).Run).Start();
            return true;
        }

        /**
		 * Handles the operations needed to perform the action.
		 */
        public void Run()
        {
            // A failed parse ends here with no callback sent.
            if (type == null)
                return;

            if (method == null)
                return;

            try {
                EVBETIAResponse response = null;
                try {
                    // A new instance is made for each call, so only static state outlives one
                    // call; a return value of another type fails the cast and reaches the outer
                    // catch.
                    response = (EVBETIAResponse) this.method.Invoke(Activator.CreateInstance(type), new Object[] { arguments });
                } catch (TargetInvocationException ex) {
                    // A method that throws is answered with the error response below.
                    TORDEVAN.Error.WriteLine("Exception while executing javascript call " + method.Name + " " + ex.InnerException.Message);
                }
                // Without a callback argument the response is discarded.
                if (callback != null && callback.Length > 0) {

                    if (!IsCallbackName(callback))
                    {
                        TORDEVAN.Warn.WriteLine("The callback {0} is not a valid function name", callback);
                        return;
                    }

                    // A handler that returned null or threw is answered with an error response.
                    if (response == null)
                        response = EVBETIAResponse.ResponseWithError("An unknown error occurred while executing " + type.Name + "." + method.Name);
                    if(response.MethodName == null)
                        response.MethodName = method.Name;
                    if(response.ClassName == null)
                        response.ClassName = type.Name;

                    // InvokeScript needs the UI thread; a callback "cb" becomes the eval text
                    // "cb({json})".
                    Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                        try{
                            TORDEVAN.Verbose.WriteLine("Executing JS bridge callback: " + callback);
                            webBrowser.InvokeScript("eval", new string[] { string.Format("{0}({1})", callback, response.ToJSONString()) });
                        }
                        catch(Exception ex2)
                        {
                            TORDEVAN.Error.WriteLine("Exception while executing javascript call {0}", ex2, method.Name);
                        }
                    });
                }
            }
            catch(Exception ex)
            {
                TORDEVAN.Error.WriteLine("Exception while executing javascript call "+ method.Name +" " + ex.Message);
            }
        }
    }
}
