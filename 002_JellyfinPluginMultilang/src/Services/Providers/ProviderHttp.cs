/*
 * Sends provider HTTP requests with bounded retries and keeps process-wide, in-memory outcome
 * diagnostics. SendWithRetryAsync makes up to four attempts and can wait on a shared
 * FetchRateLimiter before each one. It retries transport exceptions and the statuses that Classify
 * marks retryable, waiting per Retry-After or a linear fallback. Outcomes go through Record into
 * counts and a 50-entry recent queue. GetDiagnostics snapshots both under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.Multilang.Services.Providers
{
    public static class ProviderHttp
    {
        /// <summary>
        /// Shared by all concurrent requests; Record writes and GetDiagnostics reads only while
        /// holding this lock.
        /// </summary>
        private static readonly object DiagnosticsLock = new();
        /// <summary>
        /// Keys look like "Fanart.tv|Terminal", and GetDiagnostics splits them at the first pipe.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<ProviderHttpRecent> Recent = new();

        // HttpCompletionOption.ResponseContentRead makes the retryable attempt cover the
        // response body and timeout enforcement.
        public static async Task<HttpResponseMessage> SendWithRetryAsync(
            HttpClient http,
            HttpRequestMessage request,
            CancellationToken cancellationToken,
            FetchRateLimiter rateLimiter = null)
        {
            // Only attempts 1 to 3 can retry. On attempt 4, a transport exception propagates and a
            // retryable status is returned as is.
            const int maxAttempts = 4;
            for (var attempt = 1; ; attempt++)
            {
                // A request message can be sent only once, so retries send a copy carrying the
                // method, URI and headers. Each attempt's message is disposed at the end of its
                // iteration.
                using var attemptRequest = attempt == 1 ? request : Clone(request);
                if (rateLimiter is not null)
                {
                    // The limiter is awaited on every attempt, so retries are paced like fresh
                    // requests.
                    await rateLimiter.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                HttpResponseMessage response;
                try
                {
                    response = await http.SendAsync(
                        attemptRequest,
                        HttpCompletionOption.ResponseContentRead,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException) when (attempt < maxAttempts)
                {
                    // The exception filter limits this catch to attempts 1 to 3, with waits of
                    // 250, 500 and 750 ms.
                    Record(attemptRequest, "transportRetry", attempt);
                    // A transport failure does not necessarily carry Retry-After. Give dependency restarts
                    // a short interval, which also bounds the full-scan provider amplification.
                    await Task.Delay(TimeSpan.FromMilliseconds(250L * attempt), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var kind = Classify(response.StatusCode);
                // Successes, 404s and other terminal codes return at once and are recorded under
                // the kind name, such as "Terminal". A retryable status on the last attempt is
                // handed back for the caller to handle.
                if (kind != ProviderFailureKind.Retryable || attempt >= maxAttempts)
                {
                    Record(attemptRequest, kind == ProviderFailureKind.Transport ? "httpRetry" : kind.ToString(), attempt);
                    return response;
                }

                // Computed before Dispose because it reads the response headers.
                var delay = GetRetryDelay(response, attempt);
                // Release the connection before waiting. During TMDb's one-minute shared
                // limit a scan has thousands of queued calls; an abandoned response body
                // would exhaust the connection pool and make later translations time out
                // for reasons unrelated to the provider.
                response.Dispose();
                Record(attemptRequest, kind == ProviderFailureKind.Transport ? "transportFailure" : "providerThrottled", attempt);
                // Deliberately not proactive throttling: following Retry-After reacts to
                // the provider's own quota instead of decelerating unrelated traffic.
                if (delay > TimeSpan.Zero)
                {
                    // A Retry-After date already in the past gives a negative delay, which the
                    // check skips, so the next attempt starts immediately.
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Aggregate recent provider health without exposing request URLs or tokens.</summary>
        public static ProviderHttpDiagnostics GetDiagnostics()
        {
            lock (DiagnosticsLock)
            {
                // Counts are sorted by provider, then outcome. Recent is reversed so the newest
                // entry comes first, and the live collections are never handed out.
                return new ProviderHttpDiagnostics(
                    Counts.Select(kvp =>
                    {
                        var index = kvp.Key.IndexOf('|', StringComparison.Ordinal);
                        var provider = index < 0 ? kvp.Key : kvp.Key[..index];
                        var outcome = index < 0 ? string.Empty : kvp.Key[(index + 1)..];
                        return new ProviderHttpCount(provider, outcome, kvp.Value);
                    }).OrderBy(c => c.Provider).ThenBy(c => c.Outcome).ToArray(),
                    Recent.Reverse().ToArray());
            }
        }

        /// <summary>
        /// 429, 408 and any 5xx are retryable; everything else, 2xx included, is terminal.
        /// </summary>
        public static ProviderFailureKind Classify(HttpStatusCode code)
            => code is HttpStatusCode.TooManyRequests or HttpStatusCode.RequestTimeout || (int)code >= 500
                ? ProviderFailureKind.Retryable
                : ProviderFailureKind.Terminal;

        /// <summary>
        /// Uses the Retry-After delta first, then the Retry-After date minus now. Without the
        /// header it waits 250 ms times the attempt number, e.g. 500 ms after attempt 2.
        /// </summary>
        private static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
        {
            if (response.Headers.RetryAfter?.Delta is { } delta)
            {
                return delta;
            }

            if (response.Headers.RetryAfter?.Date is { } date)
            {
                return date - DateTimeOffset.UtcNow;
            }

            return TimeSpan.FromMilliseconds(250 * attempt);
        }

        private static void Record(HttpRequestMessage request, string outcome, int attempt)
        {
            var provider = ProviderName(request.RequestUri);
            var key = provider + "|" + outcome;
            // Stores only the scheme, host and path, with a Unix-seconds timestamp.
            var recent = new ProviderHttpRecent(provider, SafeUrl(request.RequestUri), outcome, attempt, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            lock (DiagnosticsLock)
            {
                Counts[key] = Counts.TryGetValue(key, out var count) ? count + 1 : 1;
                Recent.Enqueue(recent);
                // Drops the oldest entries so at most 50 remain.
                while (Recent.Count > 50)
                {
                    Recent.Dequeue();
                }
            }
        }

        /// <summary>
        /// Hosts containing themoviedb or tmdb become TMDb, and fanart becomes Fanart.tv. Other
        /// hosts are reported verbatim, and a null URI becomes "unknown".
        /// </summary>
        private static string ProviderName(Uri uri)
        {
            var host = uri?.Host ?? string.Empty;
            if (host.Contains("themoviedb", StringComparison.OrdinalIgnoreCase)
                || host.Contains("tmdb", StringComparison.OrdinalIgnoreCase))
            {
                return "TMDb";
            }
            if (host.Contains("fanart", StringComparison.OrdinalIgnoreCase))
            {
                return "Fanart.tv";
            }
            return string.IsNullOrWhiteSpace(host) ? "unknown" : host;
        }

        // Never persist query strings: provider requests carry API keys.
        private static string SafeUrl(Uri uri) => uri?.GetLeftPart(UriPartial.Path) ?? string.Empty;

        /// <summary>
        /// Copies headers without revalidation; no content is copied.
        /// </summary>
        private static HttpRequestMessage Clone(HttpRequestMessage request)
        {
            var clone = new HttpRequestMessage(request.Method, request.RequestUri);
            foreach (var header in request.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return clone;
        }
    }
    public sealed record ProviderHttpDiagnostics(ProviderHttpCount[] Counts, ProviderHttpRecent[] Recent);
    public sealed record ProviderHttpCount(string Provider, string Outcome, int Count);
    public sealed record ProviderHttpRecent(string Provider, string Url, string Outcome, int Attempt, long At);
}
