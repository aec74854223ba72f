using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.Multilang.Services.Providers
{
    /// <summary>
    /// Process-wide admission limiter for outbound TMDb/fanart.tv work. HTTP 429 backoff is
    /// too late for a cold library: a concurrent 1000-item scan can already trip the provider
    /// before this plugin has seen the first retryable response. Keeping admission in one
    /// shared limiter makes initial requests, hydration and per-title season reads share the
    /// same pace without making the provider implementation understand task orchestration.
    /// </summary>
    public sealed class FetchRateLimiter
    {
        private readonly TimeSpan _minimumSpacing;
        private readonly SemaphoreSlim _admission = new(1, 1);
        private long _lastStartTicks;

        public FetchRateLimiter(TimeSpan minimumSpacing)
        {
            _minimumSpacing = minimumSpacing;
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            await _admission.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_lastStartTicks != 0)
                {
                    var remaining = _minimumSpacing - Stopwatch.GetElapsedTime(_lastStartTicks);
                    if (remaining > TimeSpan.Zero)
                    {
                        await Task.Delay(remaining, cancellationToken).ConfigureAwait(false);
                    }
                }
                _lastStartTicks = Stopwatch.GetTimestamp();
            }
            finally
            {
                _admission.Release();
            }
        }
    }
}
