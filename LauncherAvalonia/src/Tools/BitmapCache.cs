using System;
using System.Collections.Generic;

namespace LauncherAvalonia.Tools;

// Кеш готовых Bitmap для быстрых обложек/аватарок/иконок в обратной перемотке
// и скролле. Два слоя: маленькие ключи (Size ≤ LargePxThreshold) и большие
// (full-resolution). На каждый слой — свой лимит по байтам и LRU. Лимиты
// независимы: 2 × 300 МБ ≈ 600 МБ worst case.
//
// Инвалидировать через Invalidate при перезаписи файла по тому же пути
// (обложка апскейла, только что загруженная аватарка) — иначе в рендере
// останется устаревший битмап.
internal static class BitmapCache
{
    private const long SmallLimit = 300L * 1024 * 1024;
    private const long LargeLimit = 300L * 1024 * 1024;
    /// <summary>
    /// The threshold counts pixels, not bytes; 2000×2000 gives 4,000,000.
    /// </summary>
    private const long LargePxThreshold = 4_000_000; // ~2000×2000

    /// <summary>
    /// Running byte totals per tier, checked against SmallLimit and LargeLimit.
    /// </summary>
    private static long _smallBytes;
    private static long _largeBytes;

    public static Avalonia.Media.Imaging.Bitmap? Get(string path)
    {
        lock (_lock)
        {
            // Сначала смотрим в слой маленьких ключей, потом в большие.
            // LRU-обновление делается в соответствующем слое.
            if (_small.TryGetValue(path, out var e))
            {
                // Moving the node to the tail marks the entry most recently used, so the head of
                // each LRU list is always the oldest entry.
                if (e.Node != null) { _smallLru.Remove(e.Node); _smallLru.AddLast(e.Node); }
                return e.Bmp;
            }
            if (_large.TryGetValue(path, out var e2))
            {
                if (e2.Node != null) { _largeLru.Remove(e2.Node); _largeLru.AddLast(e2.Node); }
                return e2.Bmp;
            }
            return null;
        }
    }

    /// <summary>
    /// Stores a bitmap under its path in the tier its pixel count selects, replacing an older one,
    /// then evicts that tier's least recently used entries until it is back under its byte limit.
    /// The bitmap just stored is never evicted, even when it alone is over the limit.
    /// </summary>
    public static void Put(string path, Avalonia.Media.Imaging.Bitmap bmp)
    {
        var px = (long)bmp.PixelSize.Width * bmp.PixelSize.Height;
        var bytes = px * 4;
        bool large = px > LargePxThreshold;
        lock (_lock)
        {
            if (Get(path) is { } same && ReferenceEquals(same, bmp)) return;
            // A bitmap already stored for the path leaves the cache undisposed: a window that
            // loaded it at the same time may be showing it.
            foreach (var (m, l, small) in new[] { (_small, _smallLru, true), (_large, _largeLru, false) })
                if (m.Remove(path, out var old))
                {
                    if (old.Node != null) l.Remove(old.Node);
                    if (small) _smallBytes -= old.Bytes; else _largeBytes -= old.Bytes;
                }
            var map = large ? _large : _small;
            var lru = large ? _largeLru : _smallLru;
            var entry = new Entry { Bmp = bmp, Bytes = bytes };
            entry.Node = lru.AddLast(path);
            map[path] = entry;
            if (large) _largeBytes += bytes; else _smallBytes += bytes;
            var limit = large ? LargeLimit : SmallLimit;
            while ((large ? _largeBytes : _smallBytes) > limit && lru.First is { } oldest && oldest.Value != path)
            {
                var old = map[oldest.Value];
                lru.RemoveFirst();
                map.Remove(oldest.Value);
                if (large) _largeBytes -= old.Bytes; else _smallBytes -= old.Bytes;
                old.Bmp.Dispose();
            }
        }
    }

    // Полная инвалидация по пути в обоих слоях.
    public static void Invalidate(string path)
    {
        lock (_lock)
        {
            if (_small.TryGetValue(path, out var old))
            {
                if (old.Node != null) _smallLru.Remove(old.Node);
                _small.Remove(path);
                _smallBytes -= old.Bytes;
                // Dispose runs only after the entry has left the dictionary, the LRU list and the
                // byte count.
                old.Bmp.Dispose();
            }
            if (_large.TryGetValue(path, out var old2))
            {
                if (old2.Node != null) _largeLru.Remove(old2.Node);
                _large.Remove(path);
                _largeBytes -= old2.Bytes;
                old2.Bmp.Dispose();
            }
        }
    }

    /// <summary>
    /// Keys compare case-insensitively, so paths that differ only in letter case map to the same
    /// cached bitmap.
    /// </summary>
    private static readonly Dictionary<string, Entry> _small = new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<string> _smallLru = new();
    private static readonly Dictionary<string, Entry> _large = new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<string> _largeLru = new();
    /// <summary>
    /// One lock guards both tiers, their LRU lists and byte counters, so every read or change of
    /// them must hold it.
    /// </summary>
    private static readonly object _lock = new();

    private sealed class Entry
    {
        public required Avalonia.Media.Imaging.Bitmap Bmp;
        public required long Bytes;
        public LinkedListNode<string>? Node;
    }
}
