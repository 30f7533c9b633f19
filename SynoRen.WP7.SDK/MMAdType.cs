namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// The kinds of ad a view asks for. Each name is sent as the request's ad type and is the name
    /// of the matching property in the handshake's ad types.
    /// </summary>
    public enum MMAdType
    {
        MMBannerAdTop,
        MMBannerAdBottom,
        MMBannerAdRectangle,
        MMFullScreenAdLaunch,
        MMFullScreenAdTransition
    }
}
