namespace Misatra;

/// <summary>
/// Values shared by the core library and the window.
/// </summary>
internal static class Shared
{
    /// <summary>
    /// The product token sent with the gateway check.
    /// </summary>
    public const string UserAgent = "MisatraCloudSwitcher/1.0";
}
