/*
 * Wraps an HttpClientHandler whose certificate callback accepts a server only if the platform
 * reported no TLS policy errors and the certificate's thumbprint is in a fixed set. Responses are
 * also decompressed from gzip or deflate. Thumbprints are normalized on both sides by removing
 * spaces and uppercasing, so "ab cd 12" matches ABCD12.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DragonKill.Launcher.Services.Http
{
    internal class CertificatePinningHandler
    {
        // Thumbprints of the certificates expected from the CDN / update server
        private readonly HashSet<string> _pinnedThumbprints;

        public HttpClientHandler Handler { get; }

        public CertificatePinningHandler(IEnumerable<string> pinnedThumbprints)
        {
            _pinnedThumbprints = new HashSet<string>(pinnedThumbprints.Select(p => p.Replace(" ", "").ToUpperInvariant()));

            Handler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = ValidateServerCertificate,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
        }

        private bool ValidateServerCertificate(
            HttpRequestMessage request,
            X509Certificate2? certificate,
            X509Chain? chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None || certificate == null)
                return false;

            var thumbprint = certificate.Thumbprint?.ToUpperInvariant().Replace(" ", "");
            // An empty pin set rejects every server, and a certificate that passes normal chain
            // validation is still refused unless it is pinned.
            return thumbprint != null && _pinnedThumbprints.Contains(thumbprint);
        }
    }
}
