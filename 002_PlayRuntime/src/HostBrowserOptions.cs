/*
 * Builds WebView options that allow gestureless autoplay and claim the user data folder
 * exclusively.
 */
using Microsoft.Web.WebView2.Core;

namespace Play_Runtime;

internal static class HostBrowserOptions
{
    public static CoreWebView2EnvironmentOptions Create() => new()
    {
        AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
        ExclusiveUserDataFolderAccess = true
    };
}
