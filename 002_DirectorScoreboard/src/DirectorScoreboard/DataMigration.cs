/*
 * Moves saved data from older folder layouts into a current Data folder. Ensure and EnsureMonitor
 * pass a destination and a priority-ordered list of candidate folders to EnsureAt. If the
 * destination already exists, EnsureAt leaves it alone. Otherwise it picks a source, copies it
 * recursively into a staging folder beside the destination, and renames that folder into place.
 * The source folder is only read.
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
                Path.Combine(localRoot, "ALBELOR-OBS-Scoreboard", "Data"),
                Path.Combine(localRoot, "RensariaDesigns", "ACLOBSScoreboard", "Data"),
                Path.Combine(localRoot, "RensariaDesigns", "DirectorScoreboard", "Data"));
        }

        internal static string EnsureMonitor(string localRoot)
        {
            return EnsureAt(
                Path.Combine(localRoot, "ElsaVia-Studio", "Tablet-Monitor", "Data"),
                Path.Combine(localRoot, "ALBELOR-Tablet-Monitor", "Data"));
        }

        /// <summary>
        /// Returns the full destination path on success, even when there is nothing to migrate, and
        /// in that case the destination is not created.
        /// </summary>
        private static string EnsureAt(string destination, params string[] candidates)
        {
            destination = Path.GetFullPath(destination);
            string parent = Path.GetDirectoryName(destination);
            if (Directory.Exists(destination))
            {
                return destination;
            }
            string source = null;
            // A candidate holding settings.json wins over an earlier one that merely exists. If
            // the first folder exists empty and the second has settings.json, the second is
            // copied.
            foreach (string candidate in candidates)
            {
                if (File.Exists(Path.Combine(candidate, "settings.json"))) { source = candidate; break; }
            }
            // Only when no candidate has settings.json does the first existing folder, in list
            // order, become the source.
            if (source == null) foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate)) { source = candidate; break; }
            }
            if (source == null)
            {
                return destination;
            }
            Directory.CreateDirectory(parent);
            // Staging sits in the same parent so the final Move is a rename on one volume. The
            // random suffix avoids clashing with a leftover folder.
            string staging = Path.Combine(parent, "Data-migration-" + Guid.NewGuid().ToString("N"));
            try
            {
                Copy(source, staging);
                // A move inside the same parent keeps the final switch atomic and
                // does not alter or remove the previous data folder.
                Directory.Move(staging, destination);
            }
            catch (Exception exception)
            {
                throw new IOException("Could not migrate your saved scoreboard data. Your original data is unchanged. Close the previous app and try again. " + exception.Message, exception);
            }
            finally
            {
                // After a successful move, staging no longer exists. After any failure, this
                // removes the partial copy.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
            return destination;
        }

        private static void Copy(string source, string destination)
        {
            // A linked folder or file stops the migration with an IOException, which EnsureAt
            // wraps in its user-facing message.
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked data folders need manual migration: " + source);
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked data files need manual migration: " + file);
                // Overwrite is false, so a name already present in the destination throws.
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), false);
            }
            foreach (string child in Directory.GetDirectories(source)) Copy(child, Path.Combine(destination, Path.GetFileName(child)));
        }
    }

}
