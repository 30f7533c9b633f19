namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// Why a request or a display did not succeed; MMException.GetErrorCodeMessage describes each.
    /// </summary>
    public enum MMErrorCode
    {
        None,
        InvalidParameter,
        RequestTimeout,
        RequestNoNetwork,
        RequestInProgress,
        RequestAlreadyCaching,
        RequestNotFilled,
        RequestBadResponse,
        RequestNotPermitted,
        DisplayAdNotReady,
        DisplayAdExpired,
        DisplayAdNotFound,
        DisplayAdAlreadyDisplayed,
        DisplayAdNotPermitted,
        InnerException
    }
}
