/*
 * Copies saved data into a new per-user Data folder the first time it is needed. If that folder is
 * missing, one older folder is chosen, copied into a temporary sibling and renamed into place, and
 * the older folder is left untouched. Ensure and EnsureMonitor only supply each product's
 * destination and its older locations, in order of preference.
 */
using System;
using System.IO;

namespace DirectorScoreboard
{
    internal static class DataMigration
    {
        internal static string Ensure(string localRoot)
        {
            // The first path is the destination; the rest are searched in this order, so the
            // earliest matching older folder wins.
            return EnsureAt(
                Path.Combine(localRoot,"BoardSide-Studio","Broadcast","Data"),
                Path.Combine(localRoot,"ALBELOR-OBS-Scoreboard","Data"),
                Path.Combine(localRoot,"RensariaDesigns","ACLOBSScoreboard","Data"),
                Path.Combine(localRoot,"RensariaDesigns","DirectorScoreboard","Data"));
        }

        internal static string EnsureMonitor(string localRoot)
        {
            return EnsureAt(
                Path.Combine(localRoot,"BoardSide-Studio","Tablet-Monitor","Data"),
                Path.Combine(localRoot,"ALBELOR-Tablet-Monitor","Data"));
        }

        private static string EnsureAt(string destination, params string[] candidates)
        {
            destination=Path.GetFullPath(destination);
            string parent=Path.GetDirectoryName(destination);
            // An existing destination is never overwritten or merged, so once the new folder
            // exists every later call returns at once.
            if(Directory.Exists(destination)) return destination;
            string source=null;
            // A candidate holding settings.json is preferred; any other existing candidate is used
            // only when none has that file.
            foreach(string candidate in candidates)
                if(File.Exists(Path.Combine(candidate,"settings.json"))){source=candidate;break;}
            if(source==null)foreach(string candidate in candidates)
                if(Directory.Exists(candidate)){source=candidate;break;}
            // With no older data, the destination is returned without being created.
            if(source==null) return destination;

            Directory.CreateDirectory(parent);
            // Staging in the same parent makes the later Directory.Move a rename on one volume, so
            // the destination appears only once it is fully copied.
            string staging=Path.Combine(parent,"Data-migration-"+Guid.NewGuid().ToString("N"));
            try
            {
                Copy(source,staging);
                Directory.Move(staging,destination);
            }
            catch(Exception exception)
            {
                throw new IOException("Could not migrate your saved scoreboard data. Your original data is unchanged. Close the previous app and try again. "+exception.Message,exception);
            }
            finally
            {
                // After a successful move the staging path no longer exists, so this only removes
                // a partial copy left by a failure.
                if(Directory.Exists(staging))Directory.Delete(staging,true);
            }
            return destination;
        }

        private static void Copy(string source,string destination)
        {
            // Reparse points such as symbolic links and junctions are refused rather than
            // followed, both here and for each file below.
            if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Linked data folders need manual migration: "+source);
            Directory.CreateDirectory(destination);
            foreach(string file in Directory.GetFiles(source))
            {
                if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("Linked data files need manual migration: "+file);
                // Overwrite is false, so a name collision throws, and EnsureAt reports it as a
                // failed migration.
                File.Copy(file,Path.Combine(destination,Path.GetFileName(file)),false);
            }
            foreach(string folder in Directory.GetDirectories(source))
                Copy(folder,Path.Combine(destination,Path.GetFileName(folder)));
        }
    }
}
