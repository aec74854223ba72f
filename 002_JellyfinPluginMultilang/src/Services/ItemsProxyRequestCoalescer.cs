namespace Jellyfin.Plugin.Multilang.Services;

using System.Net;

/// <summary>
/// Coalesces identical upstream reads which are in flight at the same time.
/// </summary>
public sealed class ItemsProxyRequestCoalescer
{
    private readonly object _lock = new();
    private readonly Dictionary<string, InFlightRequest> _requests = new(StringComparer.Ordinal);

    /// <summary>
    /// Gets the response for a key, fetching it only if no same-key request is active.
    /// </summary>
    /// <param name="key">The user-aware request key.</param>
    /// <param name="fetch">The upstream fetch operation for a new request.</param>
    /// <param name="cancellationToken">A request-scoped cancellation token.</param>
    /// <returns>The response and whether it joined an existing fetch.</returns>
    public async Task<CoalescedItemsProxyResponse> GetOrFetchAsync(
        string key,
        Func<CancellationToken, Task<ItemsProxyUpstreamResponse>> fetch,
        CancellationToken cancellationToken)
    {
        var joinedExistingRequest = true;
        InFlightRequest request;
        lock (_lock)
        {
            if (_requests.TryGetValue(key, out var existing) && existing is not null)
            {
                request = existing;
            }
            else
            {
                request = new InFlightRequest();
                _requests.Add(key, request);
                joinedExistingRequest = false;
                _ = CompleteAsync(key, request, fetch);
            }
        }

        // This prevents one caller's cancellation from aborting every other
        // caller that joined the same upstream request.
        var response = await request.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new CoalescedItemsProxyResponse(response, joinedExistingRequest);
    }

    private async Task CompleteAsync(
        string key,
        InFlightRequest request,
        Func<CancellationToken, Task<ItemsProxyUpstreamResponse>> fetch)
    {
        try
        {
            var response = await fetch(CancellationToken.None).ConfigureAwait(false);
            request.Completion.TrySetResult(response);
        }
        catch (Exception exception)
        {
            request.Completion.TrySetException(exception);
        }
        finally
        {
            lock (_lock)
            {
                if (_requests.TryGetValue(key, out var current) && ReferenceEquals(current, request))
                {
                    _requests.Remove(key);
                }
            }
        }
    }

    private sealed class InFlightRequest
    {
        public TaskCompletionSource<ItemsProxyUpstreamResponse> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}

/// <summary>
/// Holds a fetched upstream response together with its HTTP content type.
/// </summary>
/// <param name="StatusCode">The upstream HTTP status code.</param>
/// <param name="Body">The upstream response body.</param>
/// <param name="ContentType">The upstream response content type, when supplied.</param>
public readonly record struct ItemsProxyUpstreamResponse(
    int StatusCode,
    string Body,
    string ContentType)
{
    /// <summary>Gets a value indicating whether the upstream response has a success status code.</summary>
    public bool IsSuccessStatusCode => StatusCode >= (int)HttpStatusCode.OK
        && StatusCode < (int)HttpStatusCode.Ambiguous;
}

/// <summary>
/// Holds an upstream response and whether it came from an already active fetch.
/// </summary>
/// <param name="Response">The upstream response.</param>
/// <param name="JoinedExistingRequest">Whether the caller joined an existing fetch.</param>
public readonly record struct CoalescedItemsProxyResponse(
    ItemsProxyUpstreamResponse Response,
    bool JoinedExistingRequest);
