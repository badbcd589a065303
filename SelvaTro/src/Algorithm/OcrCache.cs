/*
 * Thread-safe map from string keys to OCR frame results, used by Sampler so that repeated samples
 * of the same master, time and mode skip decoding and OCR. Set overwrites any existing entry.
 */
using System.Collections.Concurrent;

namespace SelvaTro.Algorithm;

public sealed class OcrCache
{
    private readonly ConcurrentDictionary<string, OcrFrameResult> _cache = new();

    public OcrFrameResult? Get(string key)
    {
        return _cache.TryGetValue(key, out var v) ? v : null;
    }

    public void Set(string key, OcrFrameResult value)
    {
        _cache[key] = value;
    }

    public int Count => _cache.Count;
}
