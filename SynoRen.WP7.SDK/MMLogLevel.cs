namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// The detail of the SDK's logging. Internal also lifts the limit of one request every 15 seconds.
    /// </summary>
    public enum MMLogLevel
    {
        Error,
        Warn,
        Info,
        Debug,
        Verbose,
        Internal
    }
}
