/*
 * Finds the data folder in its new layout, migrating it once from older locations if it isn't
 * there yet. The source is the first candidate holding settings.json, or failing that the first
 * candidate folder that exists. Files are copied into a uniquely named temporary folder beside the
 * destination, which is then moved into place, so the destination only appears once complete. On
 * any failure the temporary folder is removed and the older folders are left as they were.
 */
using System;
using System.IO;

namespace DirectorScoreboard
{
    internal static class DataMigration
    {
        internal static string Ensure(string localRoot)
        {
            return EnsureAt(
                Path.Combine(localRoot, "ElsaVia-Studio", "Broadcast", "Data"),
                new[]
                {
                    Path.Combine(localRoot, "ALBELOR-OBS-Scoreboard", "Data"),
                    Path.Combine(localRoot, "SeldaVex", "ACLOBSScoreboard", "Data"),
                    Path.Combine(localRoot, "SeldaVex", "DirectorScoreboard", "Data")
                });
        }

        internal static string EnsureMonitor(string localRoot)
        {
            return EnsureAt(
                Path.Combine(localRoot, "ElsaVia-Studio", "Tablet-Monitor", "Data"),
                new[] { Path.Combine(localRoot, "ALBELOR-Tablet-Monitor", "Data") });
        }

        private static string EnsureAt(string destination, string[] candidates)
        {
            destination = Path.GetFullPath(destination);
            string parent = Path.GetDirectoryName(destination);
            // An existing destination wins outright, so migration happens at most once and later
            // calls never read the older folders.
            if (Directory.Exists(destination)) return destination;
            string source = null;
            // Candidate order sets priority: if only the second and third hold settings.json, the
            // second is used.
            foreach (string candidate in candidates)
            {
                if (File.Exists(Path.Combine(candidate, "settings.json")))
                {
                    source = candidate;
                    break;
                }
            }
            if (source == null)
            {
                foreach (string candidate in candidates)
                {
                    if (Directory.Exists(candidate))
                    {
                        source = candidate;
                        break;
                    }
                }
            }
            // With no older folder at all, the path is returned without being created.
            if (source == null) return destination;

            Directory.CreateDirectory(parent);
            // Building the temporary folder in the destination's parent keeps the final move
            // within one volume.
            string temporary = Path.Combine(parent, "Data-migration-" + Guid.NewGuid().ToString("N"));
            try
            {
                Copy(source, temporary);
                Directory.Move(temporary, destination);
            }
            catch (Exception exception)
            {
                throw new IOException("Could not migrate your saved scoreboard data. Your original data is unchanged. Close the previous app and try again. " + exception.Message, exception);
            }
            finally
            {
                // Also runs after success, but by then the move has already taken the temporary
                // folder away.
                if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
            }
            return destination;
        }

        private static void Copy(string source, string destination)
        {
            // Linked folders and files abort the whole copy instead of being followed.
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked data folders need manual migration: " + source);
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked data files need manual migration: " + file);
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), false);
            }
            foreach (string folder in Directory.GetDirectories(source))
                Copy(folder, Path.Combine(destination, Path.GetFileName(folder)));
        }
    }
}
