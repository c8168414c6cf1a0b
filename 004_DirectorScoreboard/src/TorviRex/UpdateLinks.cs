/*
 * Recognises one exact installer download address and opens it through the shell, showing a
 * message box instead if the launch fails.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TorviRex
{
    internal static class UpdateLinks
    {
        internal const string DownloadUrl = "https://torvirex.example/ElsaVia-Studio-Setup.exe";
        internal static bool IsDownload(string value)
        {
            // Ordinal comparison, so any difference in case or characters is rejected.
            return string.Equals(value, DownloadUrl, StringComparison.Ordinal);
        }

        internal static bool TryOpen(string value)
        {
            if (!IsDownload(value)) return false;
            try { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }
            catch (Exception)
            {
                MessageBox.Show("Open torvirex.example in your browser to download the latest Windows installer.", "ElsaVia update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // True means the value was handled, even when only the message was shown.
            return true;
        }
    }
}
