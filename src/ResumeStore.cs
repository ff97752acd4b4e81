/*
 * Keeps a case-insensitive map from video path to position in milliseconds. It holds at most 300
 * entries, is loaded from resume.json on first access and is rewritten after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace Lumen;

/// <summary>Remembers how far into each video you got, so reopening it resumes where you stopped</summary>
public sealed class ResumeStore
{
    private const int MaxEntries = 300;

    private OrderedDictionary<string, long>? _map;

    public long Get(string path) => Map.TryGetValue(path, out var ms) ? ms : 0;

    public void Forget(string path)
    {
        if (path is not null && Map.Remove(path)) Save();
    }

    /// <summary>Records a position; near the start or end, or in a too-short video, the entry is dropped instead</summary>
    public void Update(string path, long positionMs, long lengthMs, long minLengthMs)
    {
        // With lengthMs 60,000 and minLengthMs 30,000, position 30,000 is kept (above 15,000,
        // below 40,000), while 45,000 drops the entry.
        if (lengthMs >= minLengthMs && positionMs > 15_000 && positionMs < lengthMs - 20_000)
        {
            // Removing first moves the key to the end, so the first key is the oldest update and
            // the cap evicts it.
            Map.Remove(path);
            Map[path] = positionMs;
            while (Map.Count > MaxEntries) Map.Remove(Map.Keys.First());
        }
        else if (!Map.Remove(path)) return;
        Save();
    }

    private OrderedDictionary<string, long> Map
    {
        get
        {
            if (_map is not null) return _map;
            // Keys differing only in case keep the first one; a missing or unreadable file leaves
            // an empty map.
            try { if (File.Exists(FilePath)) _map = new(JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(FilePath))!.DistinctBy(e => e.Key, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase); } catch { }
            return _map ?? (_map = new(StringComparer.OrdinalIgnoreCase));
        }
    }

    private static string FilePath => Path.Combine(Settings.Folder, "resume.json");

    private void Save()
    {
        // Write failures are ignored.
        try { Directory.CreateDirectory(Settings.Folder); File.WriteAllText(FilePath, JsonSerializer.Serialize(Map)); }
        catch { }
    }
}
