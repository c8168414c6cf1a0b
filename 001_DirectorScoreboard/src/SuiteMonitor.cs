/*
 * Installs, registers and removes a per-user tablet monitor app from a zip embedded in the running
 * executable. Main either shows a one-button installer or, when given /uninstall, runs Uninstall.
 * The install click checks through a named mutex that the app is not running, migrates older saved
 * data, unpacks the payload, runs the bundled WebView2 setup when the runtime is not found, then
 * creates shortcuts and the uninstall registry entry. Each step uses the static root, and the
 * internal members let another installer run the same steps one at a time with its own root.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

class SuiteMonitor
{
    /// <summary>
    /// The per-user install folder under local application data; Data, app and runtime live beneath
    /// it.
    /// </summary>
    static string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"BoardSide-Studio",@"Tablet-Monitor");

    static string Destination(ZipArchiveEntry entry,string root)
    {
        // Guards against entries that climb out of root: an entry named "../x.exe" resolves to
        // root's parent, fails the prefix test and aborts the install.
        string path=Path.GetFullPath(Path.Combine(root,entry.FullName));
        if(!path.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid package path.");
        return path;
    }
    static bool Same(ZipArchiveEntry entry,string file)
    {
        // A cheap length check comes first; only files of equal length are hashed with SHA-256 and
        // compared.
        if(!File.Exists(file)||new FileInfo(file).Length!=entry.Length)return false;
        // Sharing ReadWrite and Delete lets the file be read even while another process has it
        // open.
        using(Stream a=entry.Open())using(FileStream b=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(SHA256 h=SHA256.Create())return Convert.ToBase64String(h.ComputeHash(a))==Convert.ToBase64String(h.ComputeHash(b));
    }
    internal static void PreflightPayload(ZipArchive zip){PreflightPayload(zip,root,"Tablet Monitor");}
    /// <summary>
    /// The same steps for any product's root; SuiteBroadcast installs the Broadcast through them.
    /// </summary>
    internal static void PreflightPayload(ZipArchive zip,string root,string product)
    {
        foreach(ZipArchiveEntry entry in zip.Entries)
        {
            string path=Destination(entry,root);
            // Directory entries (empty Name), files not yet on disk and files already identical
            // are skipped, because none of them will be overwritten.
            if(string.IsNullOrEmpty(entry.Name)||!File.Exists(path)||Same(entry,path))continue;
            // Opening for write without truncating, while denying other writers, fails with
            // IOException if another process still holds the file. That lets the install stop
            // before any file is replaced.
            try{using(new FileStream(path,FileMode.Open,FileAccess.Write,FileShare.Read)){}}
            catch(IOException){throw new IOException("Close "+product+" and its windows, then retry installation. A file is still open: "+entry.Name);}
        }
    }
    static void InstallPayload(ZipArchive zip){InstallPayload(zip,root,"Tablet Monitor");}
    internal static void InstallPayload(ZipArchive zip,string root,string product)
    {
        // The preflight runs over the whole archive first, so a locked file is reported before
        // anything is written.
        PreflightPayload(zip,root,product);
        foreach(ZipArchiveEntry entry in zip.Entries)
        {
            string path=Destination(entry,root);
            if(string.IsNullOrEmpty(entry.Name)){Directory.CreateDirectory(path);continue;}
            if(Same(entry,path))continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create truncates an existing file, so a changed file is replaced in full.
            using(Stream input=entry.Open())using(FileStream output=File.Create(path))input.CopyTo(output);
        }
    }
    /// <summary>
    /// Deletes shortcuts and executables that used the earlier product name, in both the desktop
    /// and Start menu Programs folders and in root.
    /// </summary>
    static void RemoveLegacyNames()
    {
        foreach(string folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Programs)})
        {
            string old=Path.Combine(folder,@"ALBELOR Tablet Monitor.lnk");
            if(File.Exists(old))File.Delete(old);
        }
        foreach(string old in new[]{"ALBELOR Tablet Monitor.exe","ALBELOR Tablet Monitor.exe.config","ALBELOR Tablet Monitor Setup.exe"})
        {
            string path=Path.Combine(root,old);
            if(File.Exists(path))File.Delete(path);
        }
    }
    static void Register()
    {
        string uninstaller=Path.Combine(root,"BoardSide Tablet Monitor Setup.exe");
        // Copies the running installer into root as the uninstaller. The copy is skipped when it
        // is already running from there, because a file cannot be copied over itself.
        if(!string.Equals(Application.ExecutablePath,uninstaller,StringComparison.OrdinalIgnoreCase))File.Copy(Application.ExecutablePath,uninstaller,true);
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LanveNix"))
        {
            key.SetValue("DisplayName","BoardSide Tablet Monitor");key.SetValue("DisplayVersion","1.2.4");key.SetValue("Publisher","Rensaria Designs");
            key.SetValue("InstallLocation",root);key.SetValue("DisplayIcon",Path.Combine(root,"BoardSide Tablet Monitor.exe"));
            // Windows runs this UninstallString, and Main routes the /uninstall argument to
            // Uninstall. NoModify and NoRepair leave only Remove offered.
            key.SetValue("UninstallString","\""+uninstaller+"\" /uninstall");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
        }
    }
    static void Uninstall()
    {
        if(MessageBox.Show("Remove BoardSide Tablet Monitor? Its saved names and pairings will remain for reinstall. BoardSide Broadcast is unaffected.","Remove Tablet Monitor",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        try
        {
            // Creating the mutex as initially owned reports owned=false if the running app already
            // holds it. When owned is true the mutex is released at once, since it only served as
            // a check.
            bool owned;using(Mutex m=new Mutex(true,"Local\\LanveNix",out owned)){if(!owned)throw new Exception("Close Tablet Monitor before removing it.");m.ReleaseMutex();}
            // Only the app and runtime folders and the listed files are deleted, so the Data
            // folder under root, holding saved names and pairings, survives.
            foreach(string folder in new[]{"app","runtime"})
            {
                string path=Path.GetFullPath(Path.Combine(root,folder));
                // The same containment check as Destination, so a folder name resolving outside
                // root throws instead of being deleted.
                if(!path.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid removal path.");
                if(Directory.Exists(path))Directory.Delete(path,true);
            }
            foreach(string file in new[]{"BoardSide Tablet Monitor.exe","BoardSide Tablet Monitor.exe.config","LicenseHost.exe","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","WEBVIEW2-LICENSE.txt","WEBVIEW2-NOTICE.txt","README.txt"})
            {
                string path=Path.Combine(root,file);if(File.Exists(path))File.Delete(path);
            }
            foreach(string folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Programs)})
            {
                string lnk=Path.Combine(folder,"BoardSide Tablet Monitor.lnk");if(File.Exists(lnk))File.Delete(lnk);
            }
            // Passing false makes a missing key no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LanveNix",false);
            MessageBox.Show("Tablet Monitor removed. Saved data and the scoreboard app remain intact.");
        }catch(Exception exception){MessageBox.Show(exception.Message,"Could not remove Tablet Monitor");}
    }
    static bool RuntimeInstalled()
    {
        // The runtime counts as installed if either the machine-wide or the per-user key in this
        // list has a pv value that parses as a version above 0.0.0.0.
        foreach(string key in new[]{@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",@"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"})
        {
            object version=Registry.GetValue(key,"pv",null);Version parsed;
            if(version!=null&&Version.TryParse(version.ToString(),out parsed)&&parsed>new Version(0,0,0,0))return true;
        }
        return false;
    }

    internal static string InstallationRoot{get{return root;}}
    internal static void InstallComponent(ZipArchive zip){InstallPayload(zip);}
    /// <summary>
    /// Two GetDirectoryName calls turn root into the local application data folder. EnsureMonitor
    /// then rebuilds the destination from it, which is root's own Data subfolder.
    /// </summary>
    internal static void PrepareComponent(){DirectorScoreboard.DataMigration.EnsureMonitor(Path.GetDirectoryName(Path.GetDirectoryName(root)));}

    static void Shortcut(string folder){Shortcut(folder,root,"BoardSide Tablet Monitor","View connected BoardSide tablets — Created by Rensaria Designs");}
    internal static void Shortcut(string folder,string root,string product,string description)
    {
        // WScript.Shell is created by ProgID and used late-bound through reflection, so no COM
        // interop reference is needed.
        object shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        object link=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(folder,product+".lnk")});
        // Each pair is a shortcut property name and its value. The ",0" suffix in IconLocation
        // selects the first icon in the executable.
        foreach(string[] pair in new[]{new[]{"TargetPath",Path.Combine(root,product+".exe")},new[]{"WorkingDirectory",root},new[]{"Description",description},new[]{"IconLocation",Path.Combine(root,product+".exe")+",0"}})
        {
            link.GetType().InvokeMember(pair[0],BindingFlags.SetProperty,null,link,new object[]{pair[1]});
        }
        link.GetType().InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
    }
    internal static void CreateComponentShortcuts()
    {
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        // Old-named shortcuts are removed only after the new ones exist.
        RemoveLegacyNames();
    }
    internal static void RemoveComponent(){Uninstall();}

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        if(args.Length>0&&args[0]==@"/uninstall"){Uninstall();return;}
        Form form=new Form{Text=@"Install BoardSide Tablet Monitor",Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath),Size=new Size(640,330),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,BackColor=Color.FromArgb(15,23,30),ForeColor=Color.White,Font=new Font(@"Segoe UI",10)};
        form.Controls.Add(new Label{Text=@"BoardSide Tablet Monitor",Location=new Point(26,25),AutoSize=true,Font=new Font(@"Segoe UI",20,FontStyle.Bold)});
        form.Controls.Add(new Label{Text="View up to 15 tablets. Reuse your scoreboard pairings.\n\nInstalls on your Windows user account.\nThe scoreboard app and its settings stay separate.",Location=new Point(28,85),Size=new Size(565,100)});
        Button button=new Button{Text=@"Install",Location=new Point(28,195),Size=new Size(160,42),BackColor=Color.FromArgb(255,148,30),ForeColor=Color.Black,FlatStyle=FlatStyle.Flat};
        form.Controls.Add(button); form.Controls.Add(new Label{Text="Created by Rensaria Designs",Location=new Point(28,251),AutoSize=true});
        button.Click+=async delegate
        {
            // Disabling the button blocks a second click while the awaited work runs; the catch
            // block enables it again for a retry.
            button.Enabled=false;
            try
            {
                bool owned;using(Mutex m=new Mutex(true,"Local\\LanveNix",out owned)){if(!owned)throw new Exception("Close BoardSide Tablet Monitor before updating it.");m.ReleaseMutex();}
                // Migration runs before the payload is unpacked, so a failed migration stops
                // before any payload file is written.
                DirectorScoreboard.DataMigration.EnsureMonitor(Path.GetDirectoryName(Path.GetDirectoryName(root)));
                // The payload is read from the embedded resource payload.zip rather than from a
                // file next to the installer.
                Directory.CreateDirectory(root);using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(@"payload.zip"))using(ZipArchive zip=new ZipArchive(stream,ZipArchiveMode.Read))InstallPayload(zip);
                if(!RuntimeInstalled())
                {
                    button.Text=@"Preparing viewer…";
                    // The setup runs on a thread-pool thread so the form stays responsive. A
                    // timeout after 180000 ms (three minutes) or a nonzero exit code throws, and
                    // on timeout ExitCode is never read.
                    await Task.Run(delegate{using(Process setup=Process.Start(new ProcessStartInfo(Path.Combine(root,@"runtime",@"MicrosoftEdgeWebview2Setup.exe"),"/silent /install"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden}))if(!setup.WaitForExit(180000)||setup.ExitCode!=0)throw new Exception("WebView2 setup did not finish. Check your internet connection and retry.");});
                }
                // These steps run after the await, back on the UI thread, so the form and message
                // boxes can be used directly. Registration comes last, so an uninstall entry is
                // written only after the payload and shortcuts are in place.
                Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs));RemoveLegacyNames();Register();
                MessageBox.Show("BoardSide Tablet Monitor is installed. Open it from your desktop.\n\nKeep your tablets on the same Wi-Fi and BoardSide Companion App open.",@"Installation complete");form.Close();
            }catch(Exception exception){MessageBox.Show(exception.Message,"Installation could not finish",MessageBoxButtons.OK,MessageBoxIcon.Error);button.Enabled=true;}
        };
        Application.Run(form);
    }
}
