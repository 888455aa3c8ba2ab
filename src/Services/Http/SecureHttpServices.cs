/*
 * Owns one HttpClient with a 30-second timeout and a fixed User-Agent. VersionChecker uses it for
 * whole-file downloads, and the installer gets it through GetHttpClient for streamed ones.
 * DownloadFileAsync buffers the full response body in memory and throws on non-success status
 * codes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DragonKill.Launcher.Services.Http
{
    internal class SecureHttpServices
    {
        private readonly HttpClient _client;

        public HttpClient GetHttpClient()
        {
            return _client;
        }

        public SecureHttpServices()
        {
            var handler = new HttpClientHandler();

            _client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // Default user-agent
            _client.DefaultRequestHeaders.Add("User-Agent", "DragonKillLauncher/1.0");
        }

        public async Task<byte[]> DownloadFileAsync(string url)
        {
            try
            {
                Console.WriteLine($"[SecureHttp] Downloading: {url}");

                var response = await _client.GetAsync(url, HttpCompletionOption.ResponseContentRead);
                // Non-2xx statuses become HttpRequestException; both catch blocks only log to the
                // console and rethrow with throw;, keeping the original stack trace.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"[SecureHttp] HTTP error: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SecureHttp] General error: {ex.Message}");
                throw;
            }
        }
    }
}
