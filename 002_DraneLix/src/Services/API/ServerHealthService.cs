/*
 * Reports whether a GET to the API's "health" path succeeds within two seconds. A non-success
 * status, timeout, network error or any other exception returns false after logging, so no
 * exception leaves the method.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services.API;

public class ServerHealthService(HttpClient http, ILogger<IServerHealthService> logger) : IServerHealthService
{
    public async Task<bool> CheckServerHealth()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        try
        {
            using var resp = await http.GetAsync("health", cts.Token);

            if (resp.IsSuccessStatusCode)
            {
                // The logger may be null; every log call uses ?. so logging is simply skipped in
                // that case.
                logger?.LogDebug("Health check OK. Status={StatusCode}", (int)resp.StatusCode);
                return true;
            }
            else
            {
                logger?.LogWarning("Health check FAILED. Status={StatusCode} Reason={ReasonPhrase}",
                    (int)resp.StatusCode, resp.ReasonPhrase);
                return false;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            logger?.LogWarning("Health check TIMEOUT after {TimeoutMs}ms", cts.Token.WaitHandle.SafeWaitHandle != null ? 2000 : 2000);
            return false;
        }
        catch (HttpRequestException ex)
        {
            logger?.LogWarning(ex, "Health check NETWORK ERROR: {Message}", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Health check UNEXPECTED ERROR");
            return false;
        }
    }
}
