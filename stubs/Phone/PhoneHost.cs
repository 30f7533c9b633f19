// The host's side of the phone stand-in, what the phone itself does around an app: starting the
// app (an Application whose resources hold the theme's PhoneBackgroundBrush and a
// PhoneApplicationFrame showing a page), running work on the UI thread and waiting for it, the
// hardware Back key, where the app's storage lives, and what the phone's tasks were asked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace Microsoft.Phone
{
    public static class PhoneHost
    {
        /// <summary>The app's isolated storage folder.</summary>
        public static string StorageFolder = Path.Combine(Path.GetTempPath(), "phone-store", AppDomain.CurrentDomain.FriendlyName);

        /// <summary>Each launcher or chooser shown, in order.</summary>
        public static readonly List<object> Tasks = new List<object>();

        /// <summary>The photo a camera or photo chooser hands back; null: the user cancels.</summary>
        public static byte[] ChosenPhoto;

        /// <summary>Exceptions the app left unhandled on the UI thread.</summary>
        public static readonly ConcurrentQueue<Exception> UnhandledExceptions = new ConcurrentQueue<Exception>();

        public static PhoneApplicationFrame Frame { get; private set; }

        /// <summary>Starts the app with its frame showing the page.</summary>
        public static PhoneApplicationPage Start(PhoneApplicationPage page)
        {
            Invoke(() =>
            {
                Application application = Application.Current ?? new Application();
                application.Resources["PhoneBackgroundBrush"] = new SolidColorBrush(Colors.Black);
                Frame = new PhoneApplicationFrame();
                application.RootVisual = Frame;
                Frame.Content = page;
            });
            return page;
        }

        public static void Invoke(Action action)
        {
            Invoke<object>(() => { action(); return null; });
        }

        public static T Invoke<T>(Func<T> function)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
                return function();
            T result = default(T);
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try { result = function(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw new System.Reflection.TargetInvocationException(error);
            return result;
        }

        /// <summary>Waits until the condition, checked on the UI thread, holds; false after the timeout.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Invoke(condition))
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Waits until the UI thread has nothing left to do.</summary>
        public static void WaitIdle()
        {
            for (int quiet = 0; quiet < 3; quiet++)
            {
                Invoke(() => { });
                if (!Deployment.UIDispatcher.IsIdle)
                    quiet = -1;
                Thread.Sleep(5);
            }
        }

        /// <summary>The hardware Back key: BackKeyPress on the page, then back unless cancelled.</summary>
        public static void PressBack()
        {
            Invoke(() =>
            {
                PhoneApplicationPage page = Frame.Content as PhoneApplicationPage;
                if ((page == null || !page.RaiseBackKeyPress()) && Frame.CanGoBack)
                    Frame.GoBack();
            });
        }
    }
}
