namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// The events TORDEVAN.MMAdEvents reports.
    /// </summary>
    public enum MMEventType
    {
        GetAdSuccess,
        GetAdFailure,
        OverlayOpened,
        OverlayClosed,
        TaskStarted,
        FetchStartedCaching,
        FetchFinishedCaching,
        FetchFailure,
        DisplayStarted
    }

    /// <summary>
    /// The phone task a TaskStarted event started.
    /// </summary>
    public enum MMEventTaskType
    {
        PhoneCall,
        TxtMessage,
        Maps,
        MediaPlayer,
        Market
    }

    /// <summary>
    /// Called with the view when its request succeeds.
    /// </summary>
    public delegate void MMRequestSucceededDelegate(MMAdView adView);

    /// <summary>
    /// Called with the view and the reason when its request fails.
    /// </summary>
    public delegate void MMRequestFailedDelegate(MMAdView adView, MMException exception);
}
