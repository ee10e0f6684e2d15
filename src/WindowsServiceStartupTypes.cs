namespace ServiceController
{
    /// <summary>
    /// A service's start type, with Windows' numbers. _notFound stands for a service that could
    /// not be opened.
    /// </summary>
    public enum WindowsServiceStartupTypes
    {
        _notFound = -1,
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }
}
