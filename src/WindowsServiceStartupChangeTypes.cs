namespace ServiceController
{
    /// <summary>
    /// The start types a service can be changed to, with Windows' numbers. The names match
    /// WindowsServiceStartupTypes, which ServiceController.GetStartupTypeAsChangeType relies on.
    /// </summary>
    public enum WindowsServiceStartupChangeTypes
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }
}
