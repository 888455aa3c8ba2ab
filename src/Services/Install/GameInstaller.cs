/*
 * Installs the game: it downloads a zip from the CDN into the install root and checks its SHA-256
 * against the hash the caller passes. It then replaces the Game subfolder with the archive's
 * contents and deletes the zip. The download streams through the shared HttpClient in 8 KB chunks
 * and reports progress as a fraction.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DragonKill.Launcher.Services.Http;

namespace DragonKill.Launcher.Services.Install
{
    internal class GameInstaller
    {
        private readonly SecureHttpServices _http;
        private readonly string _cdnBaseUrl;
        private readonly string _gameInstallerFile;   // Only the zip filename
        private readonly string _installRoot;

        public GameInstaller(SecureHttpServices http, string cdnBaseUrl, string gameInstallerFile, string installRoot)
        {
            _http = http;
            // Trailing slashes are trimmed so the URL join below has exactly one slash;
            // environment variables such as %LOCALAPPDATA% in the install root are expanded.
            _cdnBaseUrl = cdnBaseUrl.TrimEnd('/');
            _gameInstallerFile = gameInstallerFile;
            _installRoot = Environment.ExpandEnvironmentVariables(installRoot);
        }

        public async Task DownloadAndInstallAsync(string expectedHash, IProgress<double>? progress = null)
        {
            Directory.CreateDirectory(_installRoot);

            string url = $"{_cdnBaseUrl}/{_gameInstallerFile}";
            string zipPath = Path.Combine(_installRoot, _gameInstallerFile);

            await DownloadFileWithProgressAsync(url, zipPath, progress);

            // Verify hash
            if (!VerifyFileHash(zipPath, expectedHash))
                throw new Exception("File hash mismatch — the downloaded file may be corrupted or tampered with!");

            // Extract
            string gameFolder = Path.Combine(_installRoot, "Game");
            // The hash is checked before the old Game folder is deleted, so a mismatch leaves the
            // existing install in place; the delete clears the target so extraction does not
            // collide with existing files.
            if (Directory.Exists(gameFolder))
                Directory.Delete(gameFolder, true);

            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, gameFolder);
            File.Delete(zipPath);
        }

        private async Task DownloadFileWithProgressAsync(string url, string destinationPath, IProgress<double>? progress)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is copied to disk
            // as it streams instead of being buffered in memory.
            using var response = await _http.GetHttpClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            long? totalBytes = response.Content.Headers.ContentLength;
            long totalRead = 0;
            byte[] buffer = new byte[8192];

            using var stream = await response.Content.ReadAsStreamAsync();
            using var fileStream = File.Create(destinationPath);

            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalRead += bytesRead;
                // Without a Content-Length nothing is reported; after 24576 of 49152 bytes the
                // report is 0.5.
                if (totalBytes > 0)
                    progress?.Report((double)totalRead / totalBytes.Value);
            }
        }
        

        private static bool VerifyFileHash(string filePath, string expectedHash)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            // BitConverter produces dash-separated uppercase hex; removing the dashes and ignoring
            // case lets either case of manifest hash match, but surrounding whitespace does not.
            var hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            return hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the Authenticode signer certificate and checks its subject for a fixed name; an
        /// unsigned file or any read error returns false.
        /// </summary>
        private bool IsFileSignedByUs(string filePath)
        {
            try
            {
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(filePath)
                );
                return cert.Subject.Contains("VALSARIO Gaming LLC", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
