/*
 * Keeps a JSON list of imported media in the per-user application data folder. It also keeps
 * optional copies of originals under an originals subfolder, one folder per import folder. Each
 * record is keyed by destination name plus folder. Every public write reads the whole file,
 * changes the list and writes it back, so records are replaced rather than duplicated. Creating
 * the shared instance makes both directories and drops originals older than 24 hours; IO and JSON
 * errors are swallowed throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MELLEBEX.Models;

namespace MELLEBEX.Services
{
    public sealed class ImportHistoryStore
    {
        /// <summary>
        /// The first access runs the constructor, which creates the directories and prunes old
        /// originals.
        /// </summary>
        public static ImportHistoryStore Shared { get; } = new ImportHistoryStore();

        private readonly string _filePath;
        private readonly string _originalsDir;

        private ImportHistoryStore()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELLEBEX");
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, "import_history.json");
            _originalsDir = Path.Combine(dir, "originals");
            Directory.CreateDirectory(_originalsDir);
            PruneExpiredOriginals();
        }

        /// <summary>
        /// Replaces any record with the same destination name and folder. A new original comes
        /// either as a byte array or as a file moved into place; when neither is given, or writing
        /// fails, the new record keeps the previous record's original path.
        /// </summary>
        public void Add(string sourcePath, string sourceBookmark, string destinationName, string folder,
                        byte[]? originalData = null, string? originalExtension = null, string? originalFilePath = null)
        {
            var all = All();
            var previousPath = all.FirstOrDefault(r => r.DestinationName == destinationName && r.Folder == folder)?.LocalOriginalPath;

            // originalFilePath (video): move the temp file into originals/ instead of reading the whole thing into a byte[] (OOM risk on large 4K videos).
            bool hasVideoMove = originalFilePath != null && originalData == null;
            // A byte array wins over a file path: the file is moved only when no bytes were
            // passed.
            if (hasVideoMove || originalData != null)
            {
                // Example: a moved file "clip.MOV" gives "mov"; bytes with no extension given are
                // saved as "jpg".
                var ext = hasVideoMove
                    ? Path.GetExtension(originalFilePath)!.TrimStart('.').ToLowerInvariant()
                    : (originalExtension ?? "jpg").ToLowerInvariant();
                if (hasVideoMove && string.IsNullOrEmpty(ext)) ext = "mp4";

                var folderDir = Path.Combine(_originalsDir, folder);
                Directory.CreateDirectory(folderDir);
                // Example: destination "IMG_1.heic" in folder "trip" with extension "jpg" gives
                // originals/trip/IMG_1.jpg; the destination's own extension is dropped.
                var newPath = Path.Combine(folderDir,
                    Path.GetFileNameWithoutExtension(destinationName) + "." + ext);
                try
                {
                    // The move overwrites an older original in place, so a move that fails
                    // leaves that original where the record still points.
                    if (hasVideoMove)
                        File.Move(originalFilePath!, newPath, overwrite: true);
                    else
                        File.WriteAllBytes(newPath, originalData!);
                    previousPath = newPath;
                }
                catch { }
            }

            // Removed only after the original is handled, so the lookup above still finds the old
            // path.
            all.RemoveAll(r => r.DestinationName == destinationName && r.Folder == folder);
            all.Add(new ImportMedia
            {
                SourcePath = sourcePath,
                SourceBookmark = sourceBookmark,
                DestinationName = destinationName,
                Folder = folder,
                ImportedAt = DateTime.UtcNow,
                LocalOriginalPath = previousPath,
            });
            Save(all);
        }

        /// <summary>
        /// Deletes the stored original first, then the record; a failed delete still removes the
        /// record.
        /// </summary>
        public void RemoveRecord(string destinationName, string folder)
        {
            var all = All();
            var path = all.FirstOrDefault(r => r.DestinationName == destinationName && r.Folder == folder)?.LocalOriginalPath;
            if (path != null && File.Exists(path))
            {
                try { File.Delete(path); } catch { }
            }
            all.RemoveAll(r => r.DestinationName == destinationName && r.Folder == folder);
            Save(all);
        }

        /// <summary>
        /// A missing file, unreadable file or invalid JSON all return an empty list instead of
        /// throwing.
        /// </summary>
        public List<ImportMedia> All()
        {
            if (!File.Exists(_filePath)) return new List<ImportMedia>();
            try
            {
                var json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<List<ImportMedia>>(json) ?? new List<ImportMedia>();
            }
            catch
            {
                return new List<ImportMedia>();
            }
        }

        /// <summary>
        /// Uses the last match; Add keeps at most one record per key, so this is normally the only
        /// one.
        /// </summary>
        public ImportMedia? Record(string destinationName, string folder)
            => All().LastOrDefault(r => r.DestinationName == destinationName && r.Folder == folder);

        /// <summary>
        /// Returns the recorded source path only while that file still exists; the bookmark is not
        /// consulted.
        /// </summary>
        public static string? ResolvedSourcePath(ImportMedia record)
        {
            if (!File.Exists(record.SourcePath)) return null;
            return record.SourcePath;
        }

        /// <summary>
        /// Records older than 24 hours lose their original copy but stay in the history, with
        /// LocalOriginalPath cleared.
        /// </summary>
        private void PruneExpiredOriginals()
        {
            var cutoff = DateTime.UtcNow.AddHours(-24);
            var all = All();
            bool changed = false;
            for (int i = 0; i < all.Count; i++)
            {
                var r = all[i];
                if (r.ImportedAt < cutoff && r.LocalOriginalPath != null)
                {
                    if (File.Exists(r.LocalOriginalPath))
                    {
                        try { File.Delete(r.LocalOriginalPath); } catch { }
                    }
                    r.LocalOriginalPath = null;
                    changed = true;
                }
            }
            // Writes only when some record changed, so a start with nothing to prune does not
            // rewrite the file.
            if (changed) Save(all);
        }

        private void Save(List<ImportMedia> records)
        {
            try
            {
                var json = JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true });
                // Replaces the whole file each time; errors are swallowed, so a failed save leaves
                // the previous contents.
                File.WriteAllText(_filePath, json);
            }
            catch { }
        }
    }
}
