/*
 * Caches key info for the currently stored token for 30 seconds. The token is re-read on each
 * call; no token clears everything and yields null. Callers with the same token share one
 * in-flight fetch, and a fetch whose token has been replaced meanwhile doesn't write to the cache.
 */
using System;
using System.Threading.Tasks;
using GarbeTra.Core;
using GarbeTra.Core.Keys;
using GarbeTra.Core.Net;

namespace GarbeTraWpf.WpfServices;

internal sealed class ProfileInfoService
{
    private readonly object _gate = new();
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    private string? _tokenCacheKey;
    private KeyInfo? _cached;
    private DateTimeOffset _cachedAtUtc;
    /// <summary>
    /// The fetch callers share; cleared when it finishes, on Invalidate, or when no token is
    /// stored.
    /// </summary>
    private Task<KeyInfo?>? _inflight;

    public void Invalidate()
    {
        lock (_gate)
        {
            _tokenCacheKey = null;
            _cached = null;
            _cachedAtUtc = default;
            _inflight = null;
        }
    }

    public void Prefetch()
    {
        _ = GetOrFetchAsync();
    }

    public Task<KeyInfo?> GetOrFetchAsync()
    {
        string? encToken;
        try
        {
            encToken = new TokenStore().GetEncryptedToken();
        }
        catch
        {
            encToken = null;
        }

        if (string.IsNullOrWhiteSpace(encToken))
        {
            lock (_gate)
            {
                _tokenCacheKey = null;
                _cached = null;
                _cachedAtUtc = default;
                _inflight = null;
            }

            return Task.FromResult<KeyInfo?>(null);
        }

        lock (_gate)
        {
            // A hit needs the same token, a non-null result and an age of at most 30 s: cached at
            // t=0 s, a call at t=30 s hits and one at t=31 s refetches.
            if (_tokenCacheKey == encToken && _cached != null && (DateTimeOffset.UtcNow - _cachedAtUtc) <= CacheTtl)
                return Task.FromResult<KeyInfo?>(_cached);

            if (_tokenCacheKey == encToken && _inflight != null)
                return _inflight;

            _tokenCacheKey = encToken;
            _inflight = FetchAndCacheAsync(encToken);
            // Runs when the fetch ends, whether it succeeded or failed; ReferenceEquals keeps a
            // newer fetch started meanwhile from being cleared, and since failures cache nothing,
            // the next call retries.
            _inflight.ContinueWith(fetch =>
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_inflight, fetch))
                        _inflight = null;
                }
            }, TaskScheduler.Default);

            return _inflight;
        }
    }

    private async Task<KeyInfo?> FetchAndCacheAsync(string encToken)
    {
        var tok = KeyTokenCodec.DecryptFromBase64(encToken);
        // An empty decrypted token returns null without a network call and caches nothing.
        if (string.IsNullOrWhiteSpace(tok))
            return null;

        var client = new KeyApiClient();
        var info = await client.FetchKeyInfoAsync(tok).ConfigureAwait(false);
        lock (_gate)
        {
            // Stores only if the token is unchanged; a null result is stored but never counts as a
            // hit at the cache check.
            if (_tokenCacheKey == encToken)
            {
                _cached = info;
                _cachedAtUtc = DateTimeOffset.UtcNow;
            }
        }

        return info;
    }
}
