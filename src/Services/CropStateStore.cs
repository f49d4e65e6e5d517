/*
 * Remembers crop settings (scale and X/Y offset) per destination name and folder. They sit in a
 * shared in-memory dictionary, loaded once from crop_states.json under roaming application data
 * when Shared is first used. Save updates or creates an entry and then rewrites the whole file.
 * Load only consults the cache, so changes made to the file after startup are not seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MELLEBEX.Models;

namespace MELLEBEX.Services
{
    /// <summary>
    /// 裁切狀態的本地存儲（依目標檔名與資料夾區分）。
    /// </summary>
    public sealed class CropStateStore
    {
        public static CropStateStore Shared { get; } = new();

        private readonly string _filePath;
        /// <summary>
        /// The only source Load reads; the disk copy is just a mirror.
        /// </summary>
        private Dictionary<string, SavedCropState> _cache;

        private CropStateStore()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MELLEBEX");
            Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, "crop_states.json");
            _cache = LoadFromDisk();
        }

        /// <summary>
        /// For example, "photo" in folder "Wallpapers" gives the key "photo:Wallpapers".
        /// </summary>
        private static string MakeKey(string destBaseName, string folder)
            => destBaseName + ":" + folder;

        public void Save(string destBaseName, string folder, double userScale, double offsetX, double offsetY)
        {
            var key = MakeKey(destBaseName, folder);
            // An existing entry is updated in place, so an object earlier returned by Load
            // reflects the new values.
            if (!_cache.TryGetValue(key, out var state))
            {
                state = new SavedCropState();
                _cache[key] = state;
            }
            state.UserScale = userScale;
            state.OffsetX   = offsetX;
            state.OffsetY   = offsetY;
            // Every Save rewrites the full file with all entries.
            FlushToDisk();
        }

        public SavedCropState? Load(string destBaseName, string folder)
        {
            var key = MakeKey(destBaseName, folder);
            return _cache.TryGetValue(key, out var state) ? state : null;
        }

        // ── Private helpers ───────────────────────────────────────────

        private Dictionary<string, SavedCropState> LoadFromDisk()
        {
            try
            {
                if (!File.Exists(_filePath)) return new();
                var json = File.ReadAllText(_filePath);
                // A missing file, JSON null or any read error all start with an empty cache.
                return JsonSerializer.Deserialize<Dictionary<string, SavedCropState>>(json) ?? new();
            }
            catch { return new(); }
        }

        private void FlushToDisk()
        {
            try
            {
                var json = JsonSerializer.Serialize(_cache,
                    new JsonSerializerOptions { WriteIndented = true });
                // Write errors are ignored; the cache still holds the new values.
                File.WriteAllText(_filePath, json);
            }
            catch { /* 靜默失敗 */ }
        }
    }
}
