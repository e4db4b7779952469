/*
 * Sends a GET for the relative "health" path, resolved against the injected HttpClient's
 * BaseAddress. It returns true only for a success status code; timeouts, network errors, other
 * failures and any other exception all return false, each with its own log entry.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DraneLix.Steam
{
    public class ServerHealthService : IServerHealthService
    {
        private readonly HttpClient _http;
        private readonly ILogger<IServerHealthService> _logger;
        
        public ServerHealthService(HttpClient http, ILogger<IServerHealthService> logger)
        {
            _http = http;
            _logger = logger;
        }
        
        public async Task<bool> CheckServerHealth()
        {
            // This token sets a two-second limit for this check alone, independent of the
            // HttpClient's own Timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));

            try
            {
                var resp = await _http.GetAsync("health", cts.Token);

                // IsSuccessStatusCode is true for status codes 200 through 299.
                if (resp.IsSuccessStatusCode)
                {
                    _logger?.LogDebug("Health check OK. Status={StatusCode}", (int)resp.StatusCode);
                    return true;
                }
                
                _logger?.LogWarning("Health check FAILED. Status={StatusCode} Reason={ReasonPhrase}", (int)resp.StatusCode,
                    resp.ReasonPhrase);
                return false;

            } 
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The when filter means only this method's two-second token lands here; the 2000
                // in the log matches that timeout. A cancellation from another source falls
                // through to the general catch.
                _logger?.LogWarning("Health check TIMEOUT after {TimeoutMs}ms", 2000);
                return false;
            }
            catch (HttpRequestException ex)
            {
                // Covers failures such as DNS errors or refused connections that HttpClient
                // reports as HttpRequestException.
                _logger?.LogWarning(ex, "Health check NETWORK ERROR: {Message}", ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Catches everything else, so this method returns false instead of throwing.
                _logger?.LogError(ex, "Health check UNEXPECTED ERROR");
                return false;
            }
        }
    }
}
