using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The Broadcast's install steps for StudioCatalog, done as SuiteMonitor does them for the Tablet
/// Monitor. The key and mutex names must match the Broadcast's entry in StudioCatalog.
/// </summary>
static class SuiteBroadcast
{
    /// <summary>
    /// Two GetDirectoryName calls on the root give LocalApplicationData back, the localRoot that
    /// DataMigration.Ensure expects; its Data folder lands inside this root.
    /// </summary>
    static string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"BoardSide-Studio",@"Broadcast");

    internal static string InstallationRoot{get{return root;}}
    internal static void PreflightPayload(ZipArchive zip){SuiteMonitor.PreflightPayload(zip,root,"BoardSide Broadcast");}
    internal static void InstallComponent(ZipArchive zip){SuiteMonitor.InstallPayload(zip,root,"BoardSide Broadcast");}
    internal static void PrepareComponent(){DirectorScoreboard.DataMigration.Ensure(Path.GetDirectoryName(Path.GetDirectoryName(root)));}
    internal static void CreateComponentShortcuts()
    {
        foreach(string folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Programs)})
            SuiteMonitor.Shortcut(folder,root,"BoardSide Broadcast","Scoreboard, ACL score readers and OBS overlays — Created by Rensaria Designs");
    }
    internal static void RemoveComponent()
    {
        if(MessageBox.Show("Remove BoardSide Broadcast? Its saved scoreboard settings will remain for reinstall. BoardSide Tablet Monitor is unaffected.","Remove Broadcast",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        try
        {
            // owned is false while the Broadcast runs; the mutex is released at once.
            bool owned;using(Mutex m=new Mutex(true,"Local\\RensariaDesignsDirectorScoreboard",out owned)){if(!owned)throw new Exception("Close BoardSide Broadcast before removing it.");m.ReleaseMutex();}
            foreach(string folder in new[]{"app","runtime"})
            {
                string path=Path.GetFullPath(Path.Combine(root,folder));
                if(!path.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid removal path.");
                if(Directory.Exists(path))Directory.Delete(path,true);
            }
            // Data stays, so saved settings survive a reinstall.
            foreach(string file in new[]{"BoardSide Broadcast.exe","BoardSide Broadcast.exe.config","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","WEBVIEW2-LICENSE.txt","WEBVIEW2-NOTICE.txt"})
            {
                string path=Path.Combine(root,file);if(File.Exists(path))File.Delete(path);
            }
            foreach(string folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Programs)})
            {
                string lnk=Path.Combine(folder,"BoardSide Broadcast.lnk");if(File.Exists(lnk))File.Delete(lnk);
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RensariaDesignsDirectorScoreboard",false);
            MessageBox.Show("Broadcast removed. Saved data and the Tablet Monitor remain intact.");
        }catch(Exception exception){MessageBox.Show(exception.Message,"Could not remove Broadcast");}
    }
}
