/*
 * Downloads the remote manifest.json from the CDN, loads the saved copy from the install root if
 * present, and reports whether the game or launcher version has moved ahead. Along the way it
 * updates the main window's version labels. The parsed remote manifest stays in Manifest for
 * MainWindow, which writes it to LocalManifestPath after installing.
 */
using DragonKill.Launcher.Services.Http;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace DragonKill.Launcher.Services
{
    internal class VersionChecker
    {
        private readonly SecureHttpServices _http;
        private readonly string _cdnBaseUrl;
        private readonly string _installRoot;
        private readonly string _localManifestPath;

        public ManifestData? Manifest { get; private set; }
        public ManifestData? LocalManifest { get; private set; }
        public string LocalManifestPath => _localManifestPath;

        public VersionChecker(SecureHttpServices http, string cdnBaseUrl, string installRoot)
        {
            _http = http;
            _cdnBaseUrl = cdnBaseUrl.TrimEnd('/');
            _installRoot = Environment.ExpandEnvironmentVariables(installRoot);
            _localManifestPath = Path.Combine(_installRoot, "manifest.json");
        }

        public async Task<bool> CheckForUpdateAsync()
        {
            Directory.CreateDirectory(_installRoot);
            string remoteManifestUrl = _cdnBaseUrl + "/manifest.json";
            var data = await _http.DownloadFileAsync(remoteManifestUrl);

            // Strip BOM if present
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                data = data.Skip(3).ToArray();

            // The byte-order mark was stripped above so the decoded string starts with the JSON
            // text itself.
            string json = System.Text.Encoding.UTF8.GetString(data);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // PropertyNameCaseInsensitive lets camelCase keys bind to these PascalCase properties;
            // a document that deserializes to null throws.
            Manifest = JsonSerializer.Deserialize<ManifestData>(json, options) ?? throw new Exception("Failed to deserialize remote manifest.json");

            if (File.Exists(_localManifestPath))
            {
                string localJson = await File.ReadAllTextAsync(_localManifestPath);
                // A local file that deserializes to null leaves LocalManifest null, and the
                // defaults below then apply.
                LocalManifest = JsonSerializer.Deserialize<ManifestData>(localJson, options);
            }

            // Missing sections or versions count as 0.0.0, so with no saved manifest any remote
            // version above that is an update; versions compare numerically, so local 1.2.0
            // against remote 1.10.0 is an update.
            string localGameVer = LocalManifest?.Game?.Version ?? "0.0.0";
            string remoteGameVer = Manifest?.Game?.Version ?? "0.0.0";
            string localLauncherVer = LocalManifest?.Launcher?.Version ?? "0.0.0";
            string remoteLauncherVer = Manifest?.Launcher?.Version ?? "0.0.0";

            bool isGameUpdated = new Version(localGameVer) < new Version(remoteGameVer);
            bool isLauncherUpdated = new Version(localLauncherVer) < new Version(remoteLauncherVer);

            // Update UI
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Labels show the remote versions, not the installed ones; Invoke runs this on the
                // UI thread, and nothing changes if the main window is not a MainWindow.
                if (Application.Current.MainWindow is MainWindow main)
                {
                    main.LauncherVersionText.Text = $"Launcher v{remoteLauncherVer}";
                    main.GameVersionText.Text = $"Game v{remoteGameVer}";
                }
            });

            return isGameUpdated || isLauncherUpdated;
        }

        /// <summary>
        /// Writes the remote manifest as the installed one; it does nothing until a successful
        /// check has set Manifest.
        /// </summary>
        public async Task SaveInstalledManifestAsync()
        {
            if (Manifest == null) return;
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(Manifest, options);
            await File.WriteAllTextAsync(_localManifestPath, json);
        }
    }
}
