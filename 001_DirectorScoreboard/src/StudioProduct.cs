using System;
using System.IO.Compression;

/// <summary>
/// One product of the suite as StudioCatalog lists it: what identifies it, and the steps that
/// install, prepare and remove it.
/// </summary>
sealed class StudioProduct
{
    internal readonly string Id,Name,Version,Exe,UninstallKey,MutexName;
    internal readonly Func<string> Root;
    internal readonly Action<ZipArchive> Preflight,Install;
    internal readonly Action Prepare,Shortcuts,Remove;

    internal StudioProduct(string id,string name,string version,string exe,string uninstallKey,string mutexName,Func<string> root,Action<ZipArchive> preflight,Action<ZipArchive> install,Action prepare,Action shortcuts,Action remove)
    {
        Id=id;Name=name;Version=version;Exe=exe;UninstallKey=uninstallKey;MutexName=mutexName;
        Root=root;Preflight=preflight;Install=install;Prepare=prepare;Shortcuts=shortcuts;Remove=remove;
    }
}
