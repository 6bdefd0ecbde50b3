/*
 * Writes text files so a crash mid-save never leaves a half-written target: content goes to a
 * flushed sibling .tmp file that then takes the target's place, with the old content kept at a
 * backup path. Quarantine renames a corrupt file to a timestamped .bad name, and Prune deletes all
 * but the newest matches; both log and swallow their errors, while WriteAtomic lets them
 * propagate.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RoguelikeMode
{
    /// <summary>
    /// Crash-safe file writes: everything goes through a durable sibling temp file that is then
    /// swapped into place, with a backup of the previous content and quarantine of anything
    /// corrupt.
    /// </summary>
    public static class SaveIO
    {
        /// <summary>The mod's folder under the game's data path, where every save file lies.</summary>
        public static string SaveDirectory => Path.Combine(UnityEngine.Application.persistentDataPath, "RoguelikeMode");

        /// <summary>Writes via a durable sibling temp file, then swaps it into place.</summary>
        public static void WriteAtomic(string path, string text, string prevPath)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string tmp = path + ".tmp";
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                w.Write(text);
                w.Flush();
                // Flush(true) pushes the OS buffers to disk, so the temp file is complete before
                // it replaces the target.
                fs.Flush(true);
            }
            // File.Replace needs an existing destination, so a first save is a plain rename.
            if (!File.Exists(path))
            {
                File.Move(tmp, path);
                return;
            }
            try
            {
                // Swaps the temp file in and keeps the old content at prevPath; a null prevPath
                // keeps no backup.
                File.Replace(tmp, path, prevPath);
            }
            catch (Exception)
            {
                // Fallback when Replace fails: copy, delete, move; between the delete and the move
                // the target is absent, but the temp file still holds the new content.
                if (!string.IsNullOrEmpty(prevPath))
                {
                    File.Copy(path, prevPath, true);
                }
                File.Delete(path);
                File.Move(tmp, path);
            }
        }

        /// <summary>
        /// Moves a corrupt file aside so it is not clobbered by the next save, and returns the new path.
        /// </summary>
        public static string Quarantine(string path, string stem)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                string bad = Path.Combine(Path.GetDirectoryName(path) ?? "",
                    stem + ".bad." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                // Two quarantines of the same stem within one second share a name, so the earlier
                // one is replaced.
                if (File.Exists(bad))
                {
                    File.Delete(bad);
                }
                File.Move(path, bad);
                return bad;
            }
            catch (Exception ex)
            {
                Log.Warn("Could not quarantine " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Keeps only the newest files matching the pattern.</summary>
        public static void Prune(string dir, string pattern, int keep)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    return;
                }
                System.Collections.Generic.List<FileInfo> files =
                    new DirectoryInfo(dir).GetFiles(pattern).OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                // Files are sorted newest first, so with keep = 3 and five matches the two oldest
                // are deleted; keep = 0 deletes all of them.
                for (int i = keep; i < files.Count; i++)
                {
                    files[i].Delete();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not prune " + dir + ": " + ex.Message);
            }
        }
    }
}
