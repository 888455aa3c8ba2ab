/*
 * Hosts the launcher window. On load it reads the remote manifest and, if it lists a newer
 * launcher, downloads and hash-checks that installer, runs it and exits. The Play button checks
 * the manifest again and reinstalls the game when any listed version is newer. It then saves the
 * manifest locally and starts the game executable unless it is already running. Background music
 * loops over a track list, stops while the game runs and fades back in when the game exits. The
 * values in appsettings.json feed the shared HTTP service, VersionChecker and GameInstaller, and
 * all three are built once in the constructor.
 */
using DragonKill.Launcher.Services;
using DragonKill.Launcher.Services.Http;
using DragonKill.Launcher.Services.Install;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DragonKill.Launcher
{
    

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read from appsettings.json in the current working directory; CdnBaseUrl is read from it
        /// again when building the launcher installer URL.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly SecureHttpServices _secureHttp;
        private readonly VersionChecker _versionChecker;
        private readonly GameInstaller _installer;
        /// <summary>
        /// One shared player: PlayNextTrack, the Play button and FadeInMusicAsync all drive this
        /// instance, so stopping it for the game also silences the track loop.
        /// </summary>
        private MediaPlayer _bgMusic = new MediaPlayer();

        private List<string> _musicTracks = new List<string>();
        /// <summary>
        /// Position in _musicTracks; OnTrackEnded advances it modulo the list length.
        /// </summary>
        private int _currentTrackIndex = 0;

        public MainWindow()
        {
            InitializeComponent();

            // optional: false makes Build throw when appsettings.json is absent from the current
            // working directory.
            _config = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            _secureHttp = new SecureHttpServices();

            // Safe config load
            string? cdnUrl = _config["CdnBaseUrl"];
            // These may be null here; the VersionChecker and GameInstaller constructors use
            // CdnBaseUrl and InstallRoot right away, so a missing key fails at startup rather than
            // at download time.
            string? installRoot = _config["InstallRoot"];
            string? gameInstaller = _config["GameInstaller"];

            _versionChecker = new VersionChecker(_secureHttp, cdnUrl, installRoot);
            _installer = new GameInstaller(_secureHttp, cdnUrl, gameInstaller, installRoot);

            // ---------------- Music ----------------
            _musicTracks.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Audio", "theme_1.wav"));
            _musicTracks.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Audio", "theme_2.wav"));

            // Music starts during construction, while the launcher update check is deferred to
            // Loaded so its status text appears on a shown window.
            PlayNextTrack();

            // Check launcher update after UI initialized
            Loaded += async (s, e) => await CheckLauncherUpdateAsync();
        }

        private void PlayNextTrack()
        {
            // With no tracks nothing plays and no MediaEnded handler is attached.
            if (_musicTracks.Count == 0) return;

            var path = _musicTracks[_currentTrackIndex];
            // A missing file ends the loop: nothing plays, so MediaEnded never fires and no later
            // track is tried.
            if (File.Exists(path))
            {
                _bgMusic.Open(new Uri(path, UriKind.Absolute));
                _bgMusic.Volume = 0.25; // default
                _bgMusic.Play();

                // Remove previous handler safely
                _bgMusic.MediaEnded -= OnTrackEnded;
                // Without the unsubscribe above, each call would add another handler and a single
                // track end would advance the index several times.
                _bgMusic.MediaEnded += OnTrackEnded;
            }
        }

        private void OnTrackEnded(object? sender, EventArgs e)
        {
            // With two tracks the index goes 0, 1, 0, 1 and so on.
            _currentTrackIndex = (_currentTrackIndex + 1) % _musicTracks.Count;
            PlayNextTrack();
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled for the whole run; the finally block re-enables it on every path,
                // including the early return for an already running game.
                PlayButton.IsEnabled = false;
                StatusText.Text = "Checking for updates...";
                ProgressBar.Value = 0;

                // True when either the game or the launcher version in the remote manifest is
                // newer than the saved local one; both cases take the full game download below.
                bool updateAvailable = await _versionChecker.CheckForUpdateAsync();
                if (updateAvailable)
                {
                    StatusText.Text = "Update found. Downloading...";
                    var manifest = _versionChecker.Manifest!;
                    // The first file entry's hash is the expected SHA-256 of the game zip. The
                    // Progress is created on the UI thread, so its reports update the bar there; p
                    // runs from 0 to 1, and 0.42 shows 42%.
                    await _installer.DownloadAndInstallAsync(manifest.Game.Files[0].Hash, new Progress<double>(p =>
                    {
                        ProgressBar.Value = p * 100;
                        StatusText.Text = $"Downloading... {(int)(p * 100)}%";
                    }));

                    StatusText.Text = "Update complete!";
                    // Saving the remote manifest as the local one makes its versions the baseline
                    // for the next check, so the same update is not downloaded again.
                    var json = JsonSerializer.Serialize(_versionChecker.Manifest, new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(_versionChecker.LocalManifestPath, json);
                }
                else
                {
                    StatusText.Text = "You're up to date!";
                }

                // The executable is looked up under LocalApplicationData, independent of the
                // InstallRoot setting the installer uses.
                string exePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), // AppData\Local
                        "DragonKill",
                        "Game",
                        "DragonKill.exe"
                    );

                if (File.Exists(exePath))
                {
                    // Check if an instance is already running
                    var runningProcesses = Process.GetProcessesByName("DragonKill");
                    // The Process objects are only needed for the count; disposing them frees
                    // their handles, and the array length stays valid afterwards.
                    foreach (var running in runningProcesses)
                        running.Dispose();
                    if (runningProcesses.Length > 0)
                    {
                        StatusText.Text = "Game is already running.";
                        MessageBox.Show("DragonKill is already running!", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(exePath)
                    };

                    // EnableRaisingEvents must be true or Exited never fires and the music never
                    // comes back.
                    var gameProcess = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

                    // Stop background music
                    _bgMusic.Stop();
                    StatusText.Text = "Launching game...";

                    // Fade in music and reset UI after game exits
                    gameProcess.Exited += async (s, e2) =>
                    {
                        // Exited is raised off the UI thread, so the process is disposed here and
                        // the UI work is marshalled through the dispatcher.
                        gameProcess.Dispose();
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            StatusText.Text = "Welcome back, Tactician!";
                            await FadeInMusicAsync();
                        });
                    };

                    gameProcess.Start();
                }
                else
                {
                    StatusText.Text = "Game executable not found at " + exePath;
                    MessageBox.Show("Game executable not found at:\n" + exePath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Any failure in checking, downloading, extracting or starting the game ends here,
                // including the installer's hash mismatch.
                MessageBox.Show("Launcher Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Error encountered.";
            }
            finally
            {
                PlayButton.IsEnabled = true;
            }
        }

        private async Task FadeInMusicAsync(double targetVolume = 0.25, int durationMs = 2000)
        {
            try
            {
                // Resumes the stopped player from silence; any exception is swallowed so a failed
                // fade leaves the window usable.
                _bgMusic.Volume = 0; // start silent
                _bgMusic.Play();

                // With the defaults, 20 steps of 0.25 / 20 = 0.0125 each, spaced 2000 / 20 = 100
                // ms apart, reach 0.25 after about two seconds.
                int steps = 20;
                double step = targetVolume / steps;
                int delay = durationMs / steps;

                for (int i = 0; i < steps; i++)
                {
                    _bgMusic.Volume += step;
                    await Task.Delay(delay);
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task CheckLauncherUpdateAsync()
        {
            try
            {
                StatusText.Text = "Checking for launcher updates...";
                // This is the same check Play uses, and it also fills the version labels and
                // Manifest; a network or parse error is caught below and shown in the status text.
                await _versionChecker.CheckForUpdateAsync();
                var manifest = _versionChecker.Manifest;

                var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var latest = new Version(manifest.Launcher.Version);

                if (latest > current)
                {
                    StatusText.Text = "Updating launcher...";

                    // GetFileName drops any directory part of the manifest's installer path so the
                    // file lands directly in the temp folder; the download URL still uses the full
                    // path.
                    string installerFileName = Path.GetFileName(manifest.Launcher.Installer ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(installerFileName))
                        throw new InvalidDataException("Launcher installer name is missing in the manifest.");

                    string tempPath = Path.Combine(Path.GetTempPath(), installerFileName);

                    // Secure download via CDN
                    byte[] data = await _secureHttp.DownloadFileAsync(_config["CdnBaseUrl"] + "/" + manifest.Launcher.Installer);

                    // Verify hash
                    string actualHash = Convert.ToHexString(SHA256.HashData(data));
                    // ToHexString yields uppercase hex. The manifest hash is trimmed and compared
                    // ignoring case, and an empty hash is rejected rather than skipped.
                    if (string.IsNullOrWhiteSpace(manifest.Launcher.Hash) ||
                        !actualHash.Equals(manifest.Launcher.Hash.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Launcher installer hash mismatch.");

                    // Written only after the hash matches, so a mismatched download never reaches
                    // disk; the launcher shuts down right after starting the installer.
                    await File.WriteAllBytesAsync(tempPath, data);

                    // Run the new installer
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tempPath,
                        UseShellExecute = true
                    });

                    // Close current launcher
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    StatusText.Text = "Launcher up to date.";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Launcher update check failed: " + ex.Message;
            }
        }

        /// <summary>
        /// UseShellExecute lets Process.Start hand the URL to the default browser; failures show a
        /// message box instead of propagating.
        /// </summary>
        private void PatchNotesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://game-news.example/patch-notes/",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open Patch Notes: " + ex.Message);
            }
        }

        private async void AnimatedBackground_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast assumes this handler is attached to an Image element.
            var img = (System.Windows.Controls.Image)sender;

            // small delay before starting the animation
            await Task.Delay(100);

            // fade-in
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.5),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase()
            };

            // Opacity goes from 0 to 1 over half a second with quadratic easing, after a 100 ms
            // pause.
            img.BeginAnimation(System.Windows.Controls.Image.OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Follows the same shell-launch pattern as PatchNotesButton_Click.
        /// </summary>
        private void XButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://x.com/example_game_studio",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open X.com: " + ex.Message);
            }
        }
    }
}
