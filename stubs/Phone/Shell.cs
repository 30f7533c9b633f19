// Stand-in for Microsoft.Phone.Shell: the system tray flag, the page's application bar and the
// tile schedule, which keeps its settings and does nothing when started or stopped.
using System;
namespace Microsoft.Phone.Shell
{
    public static class SystemTray
    {
        public static bool IsVisible { get; set; }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
    }

    public enum UpdateInterval { EveryHour, EveryDay, EveryWeek, EveryMonth }

    public enum UpdateRecurrence { Onetime, Interval }

    public class ShellTileSchedule
    {
        public UpdateInterval Interval { get; set; }

        public UpdateRecurrence Recurrence { get; set; }

        public DateTime StartTime { get; set; }

        public Uri RemoteImageUri { get; set; }

        public void Start() { }

        public void Stop() { }
    }
}
