using Cdn;
using DragonKill.Launcher.Services.Http;
using DragonKill.Launcher.Services.Install;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace DragonKill.Launcher.Tests
{
    public sealed class CdnServicesTests : IDisposable
    {
        private readonly string _cdnRoot = Directory.CreateTempSubdirectory("cdn").FullName;
        /// <summary>
        /// Only a path: nothing creates it here, which is why Dispose checks that it exists before
        /// deleting it.
        /// </summary>
        private readonly string _installRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _cdnUrl;
        private readonly StubCdn _cdn;

        public CdnServicesTests()
        {
            // Binding to port 0 makes the operating system choose a free port. The probe is
            // stopped before StubCdn binds that port on 127.0.0.1.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _cdnUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _cdn = new StubCdn(_cdnRoot, _cdnUrl);
        }

        public void Dispose()
        {
            _cdn.Dispose();
            Directory.Delete(_cdnRoot, true);
            if (Directory.Exists(_installRoot))
                Directory.Delete(_installRoot, true);
        }

        /// <summary>
        /// Zips a two-file game into the CDN root as DragonKill.zip and returns the zip's SHA-256
        /// as uppercase hex. The hash is read back from the written file, so it matches the bytes
        /// the stub serves.
        /// </summary>
        private string ServeGameZip()
        {
            string source = Directory.CreateTempSubdirectory("game").FullName;
            File.WriteAllText(Path.Combine(source, "DragonKill.exe"), "game");
            File.WriteAllText(Path.Combine(source, "data.pak"), "data");
            string zip = Path.Combine(_cdnRoot, "DragonKill.zip");
            ZipFile.CreateFromDirectory(source, zip);
            Directory.Delete(source, true);
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
        }

        /// <summary>
        /// Keeps only the most recent report, so the test can check that progress ended at 1.
        /// </summary>
        private sealed class LastProgress : IProgress<double>
        {
            public double Value;
            public void Report(double value) => Value = value;
        }

        [Fact]
        public async Task Game_download_replaces_the_old_install_and_removes_the_zip()
        {
            string hash = ServeGameZip();
            string game = Path.Combine(_installRoot, "Game");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "old.dll"), "old");
            var progress = new LastProgress();

            // The hash is passed lowercased, so this test expects the installer to accept
            // lowercase hex.
            await new GameInstaller(new SecureHttpServices(), _cdnUrl, "DragonKill.zip", _installRoot)
                .DownloadAndInstallAsync(hash.ToLowerInvariant(), progress);

            Assert.Equal(1, progress.Value);
            Assert.Equal("game", File.ReadAllText(Path.Combine(game, "DragonKill.exe")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(game, "data.pak")));
            Assert.False(File.Exists(Path.Combine(game, "old.dll")));
            Assert.False(File.Exists(Path.Combine(_installRoot, "DragonKill.zip")));
        }

        [Fact]
        public async Task Game_download_with_a_wrong_hash_throws_and_installs_nothing()
        {
            ServeGameZip();
            var installer = new GameInstaller(new SecureHttpServices(), _cdnUrl, "DragonKill.zip", _installRoot);

            // Sixty-four characters is the length of a SHA-256 hex digest, but this value differs
            // from the served zip's hash.
            await Assert.ThrowsAsync<Exception>(() => installer.DownloadAndInstallAsync(new string('0', 64)));

            Assert.False(Directory.Exists(Path.Combine(_installRoot, "Game")));
        }

        [Fact]
        public async Task DownloadFile_returns_the_served_bytes_and_throws_on_a_missing_file()
        {
            byte[] manifest = "{\"game\":{\"version\":\"1.2.0\"}}"u8.ToArray();
            File.WriteAllBytes(Path.Combine(_cdnRoot, "manifest.json"), manifest);
            var http = new SecureHttpServices();

            Assert.Equal(manifest, await http.DownloadFileAsync(_cdnUrl + "/manifest.json"));
            // Nothing named LauncherSetup.exe is in the CDN folder, so the stub answers 404.
            await Assert.ThrowsAsync<HttpRequestException>(() => http.DownloadFileAsync(_cdnUrl + "/LauncherSetup.exe"));
        }
    }

    public class CertificatePinningHandlerTests
    {
        private static X509Certificate2 MakeCertificate(string name)
        {
            using var key = ECDsa.Create();
            // The validity window runs from one day ago to one day ahead, so the certificate is
            // currently valid.
            return new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        [Fact]
        public void Validation_accepts_only_a_pinned_certificate_without_policy_errors()
        {
            using var pinned = MakeCertificate("cdn");
            using var other = MakeCertificate("other");
            // Puts a space after every pair of hex digits and lowercases the result. For example,
            // "AB12" becomes "ab 12 ". The test therefore expects pins in this spaced, lowercase
            // form to match.
            string pin = Regex.Replace(pinned.Thumbprint, "..", "$0 ").ToLowerInvariant();
            var validate = new CertificatePinningHandler(new[] { pin }).Handler.ServerCertificateCustomValidationCallback!;
            using var request = new HttpRequestMessage();

            // The three calls cover the pinned certificate with no errors, an unpinned
            // certificate, and the pinned certificate with chain errors. Only the first passes, so
            // a pin match doesn't override a reported policy error.
            Assert.True(validate(request, pinned, null, SslPolicyErrors.None));
            Assert.False(validate(request, other, null, SslPolicyErrors.None));
            Assert.False(validate(request, pinned, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }
    }
}
