// Stand-in for the phone's UI thread (System.Windows.Threading and System.Windows.Deployment):
// one UI thread, as on the phone. Every element's Dispatcher and Deployment.Current.Dispatcher
// post to it; DispatcherTimer ticks on it; other threads post with BeginInvoke.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private int pending;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "Phone UI thread" };
            thread.Start();
        }

        private void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception the app leaves unhandled on the UI thread; the host reads it.
                    Microsoft.Phone.PhoneHost.UnhandledExceptions.Enqueue(e);
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }

        /// <summary>True when no posted work is waiting or running.</summary>
        internal bool IsIdle { get { return Volatile.Read(ref pending) == 0; } }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public void BeginInvoke(Action a)
        {
            Interlocked.Increment(ref pending);
            queue.Add(a);
        }
    }

    public class DispatcherTimer
    {
        private static readonly List<DispatcherTimer> running = new List<DispatcherTimer>();
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get { return timer != null; } }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            Timer t = null;
            t = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (timer == t && Tick != null)
                    Tick(this, EventArgs.Empty);
            }), null, Interval, Interval);
            timer = t;
            lock (running)
                running.Add(this);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
            lock (running)
                running.Remove(this);
        }

        /// <summary>Host hook: as if the time passed, each running timer whose interval fits in it ticks once.</summary>
        public static void Elapse(TimeSpan time)
        {
            DispatcherTimer[] due;
            lock (running)
                due = running.FindAll(t => t.Interval <= time).ToArray();
            foreach (DispatcherTimer t in due)
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (t.IsEnabled && t.Tick != null)
                        t.Tick(t, EventArgs.Empty);
                });
        }
    }
}

namespace System.Windows
{
    public class Deployment : DependencyObject
    {
        private static readonly Deployment current = new Deployment();

        public static Deployment Current { get { return current; } }

        internal static readonly Threading.Dispatcher UIDispatcher = new Threading.Dispatcher();
    }
}
