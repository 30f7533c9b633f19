// Stand-in for Microsoft.Phone.Tasks: launchers and choosers record what they were asked in
// PhoneHost.Tasks, where the host reads them; a chooser hands back what its host supplies in
// PhoneHost.ChosenPhoto, or Cancel.
using System;
using System.IO;

namespace Microsoft.Phone.Tasks
{
    public abstract class PhoneTask
    {
        public void Show()
        {
            lock (PhoneHost.Tasks)
                PhoneHost.Tasks.Add(this);
            // The phone leaves the app to show the task; here Show returns at once and launches
            // nothing.
            Chosen();
        }

        internal virtual void Chosen() { }
    }

    public sealed class WebBrowserTask : PhoneTask
    {
        public string URL { get; set; }
    }

    public enum MarketplaceContentType { Applications = 1, Music = 2 }

    public sealed class MarketplaceDetailTask : PhoneTask
    {
        public string ContentIdentifier { get; set; }

        public MarketplaceContentType ContentType { get; set; }
    }

    [Flags]
    public enum MediaPlaybackControls { None = 0, Pause = 1, Stop = 2, Rewind = 4, FastForward = 8, Skip = 16, All = 31 }

    public enum MediaLocationType { None, Install, Data }

    public sealed class MediaPlayerLauncher : PhoneTask
    {
        public Uri Media { get; set; }

        public MediaPlaybackControls Controls { get; set; }

        public MediaLocationType Location { get; set; }
    }

    public sealed class PhoneCallTask : PhoneTask
    {
        public string PhoneNumber { get; set; }
    }

    public sealed class SmsComposeTask : PhoneTask
    {
        public string To { get; set; }

        public string Body { get; set; }
    }

    public sealed class EmailComposeTask : PhoneTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }
    }

    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; internal set; }
    }

    public class PhotoResult : TaskEventArgs
    {
        public Stream ChosenPhoto { get; internal set; }
    }

    public abstract class PhotoChooserBase : PhoneTask
    {
        public event EventHandler<PhotoResult> Completed;

        internal override void Chosen()
        {
            byte[] photo = PhoneHost.ChosenPhoto;
            PhotoResult result = photo == null
                ? new PhotoResult { TaskResult = TaskResult.Cancel }
                : new PhotoResult { TaskResult = TaskResult.OK, ChosenPhoto = new MemoryStream(photo) };
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (Completed != null)
                    Completed(this, result);
            });
        }
    }

    public sealed class CameraCaptureTask : PhotoChooserBase
    {
    }

    public sealed class PhotoChooserTask : PhotoChooserBase
    {
    }
}
