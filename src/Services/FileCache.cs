/*
 * Store replaces any entry with the same filename, and keys compare case-sensitively. TryGet
 * returns null when a name is absent, and entries stay until Remove is called.
 */
using System.Collections.Concurrent;

namespace GaldaRen.WPF.Services;

/// <summary>
/// Thread-safe in-memory cache of file data, keyed by filename.
/// </summary>
public static class FileCache
{
    private static readonly ConcurrentDictionary<string, byte[]> _cache = new();

    public static void Store(string filename, byte[] data) => _cache[filename] = data;
    public static byte[]? TryGet(string filename) => _cache.TryGetValue(filename, out var data) ? data : null;
    public static bool Contains(string filename) => _cache.ContainsKey(filename);
    public static void Remove(string filename) => _cache.TryRemove(filename, out _);
}
