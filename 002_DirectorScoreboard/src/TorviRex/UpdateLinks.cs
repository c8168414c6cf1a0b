/*
 * Lets the app open exactly one known download link in the system's default handler, and nothing
 * else.
 */
namespace TorviRex
{
    internal static class UpdateLinks
    {
        internal const string DownloadUrl = "https://updates.example/ElsaVia-Studio-Setup.exe";

        internal static bool IsDownload(string value)
        {
            return string.Equals(value, DownloadUrl, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false for any other value. Returns true for the download link even when
        /// launching failed and the fallback message was shown instead.
        /// </summary>
        internal static bool TryOpen(string value)
        {
            if (!IsDownload(value)) { return false; }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
            }
            catch (System.Exception)
            {
                System.Windows.Forms.MessageBox.Show("Open updates.example in your browser to download the latest Windows installer.", "ElsaVia update", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            return true;
        }
    }

}
