// Stand-in for MicrosoftEdgeWebview2Setup.exe, the WebView2 runtime installer: there is no runtime
// to install here, so it only records the runtime as installed in the per-user EdgeUpdate client
// key ("pv") that the Setup's RuntimeInstalled reads, and exits 0.
using Microsoft.Win32;

internal static class WebView2Setup
{
    private static int Main(string[] args)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            key.SetValue("pv", "1.0.0.0");
        return 0;
    }
}
