using System.Net.Sockets;

namespace SysaTix.Service;

public sealed partial class LdrPusher
{
    /// <summary>
    /// One POST, sent once more when the connection was reset (a stale keep-alive socket the
    /// server already closed). The content is rebuilt for each send.
    /// </summary>
    private async Task<HttpResponseMessage> PostOnceRetryingResetAsync(string url, Func<HttpContent> makeContent, CancellationToken ct)
    {
        try
        {
            return await _http.PostAsync(url, makeContent(), ct);
        }
        catch (HttpRequestException ex) when (IsReset(ex))
        {
            _logger.LogDebug("LDR connection was reset; sending once more to {Url}.", url);
            return await _http.PostAsync(url, makeContent(), ct);
        }
    }

    private static bool IsReset(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is SocketException { SocketErrorCode: SocketError.ConnectionReset or SocketError.ConnectionAborted })
                return true;
            if (e is HttpRequestException { HttpRequestError: HttpRequestError.ResponseEnded })
                return true;
        }
        return false;
    }
}
