/*
 * Runs a game-client launcher: Main either writes a config self-test log, saves a preview image of
 * the form, or runs the form normally. LauncherConfig reads key=value settings and resolves client
 * and manifest paths through SafeLocalPath, which rejects anything outside the client root.
 * UpdateEngine, driven by a BackgroundWorker, downloads a pipe-separated manifest and compares
 * each listed file by size and SHA-256, using size alone when the stored version matches. It then
 * downloads each stale file to a temporary name, verifies it and swaps it in behind a backup, so a
 * failed swap restores the old file. The version file is written only once no stale files remain,
 * and two owner-drawn controls render buttons and a 0-100 progress bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace CyvaTor
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Set before any WebClient is created so the manifest and file downloads negotiate TLS
            // 1.2; the assignment replaces the process-wide protocol set rather than adding to it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Self-test mode creates no window and runs before visual styles are enabled. It loads
            // and validates the config and reports through both a log file and the exit code: 0
            // for success, 1 for any exception, including a missing executable or an out-of-range
            // port.
            if (args.Length > 0 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    LauncherConfig config = LauncherConfig.Load(Path.Combine(root, "launcher.ini"));
                    config.Validate(root);
                    File.WriteAllText(Path.Combine(root, "launcher-self-test.log"), "OK" + Environment.NewLine + "DirectX: " + config.DirectXExecutable + Environment.NewLine + "OpenGL: " + config.OpenGLExecutable + Environment.NewLine + "Wine: " + config.WineExecutable + Environment.NewLine + "Root: " + root, Encoding.UTF8);
                    return 0;
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(root, "launcher-self-test.log"), "ERROR" + Environment.NewLine + ex.ToString(), Encoding.UTF8);
                    return 1;
                }
            }
            // Both calls must come before the first window is created, which is why they follow
            // the window-less self-test branch but precede construction of either form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0 && string.Equals(args[0], "--render-preview", StringComparison.OrdinalIgnoreCase))
            {
                using (LauncherForm previewForm = new LauncherForm(root))
                {
                    // The optional second argument is parsed as a long with invariant culture; a
                    // non-numeric value throws here and is not caught.
                    if (args.Length > 1) previewForm.SetScenePreviewTime(long.Parse(args[1], CultureInfo.InvariantCulture));
                    previewForm.Show();
                    // DoEvents lets the just-shown form process pending layout and paint messages
                    // before its pixels are captured into a bitmap the size of the whole window.
                    Application.DoEvents();
                    using (Bitmap image = new Bitmap(previewForm.Width, previewForm.Height))
                    {
                        previewForm.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
                        image.Save(Path.Combine(root, "launcher-preview.png"));
                    }
                    previewForm.Close();
                }
                return 0;
            }
            Application.Run(new LauncherForm(root));
            return 0;
        }
    }

    /// <summary>
    /// Launcher settings with built-in defaults. Load overwrites only the keys present in the file,
    /// so an absent or partial file still yields a usable object. Executable names are relative to
    /// the client root.
    /// </summary>
    internal sealed class LauncherConfig
    {
        public string DirectXExecutable = "otclient_dx_x64.exe";
        public string OpenGLExecutable = "otclient_gl_x64.exe";
        public string WineExecutable = "otclient_gl_x64_wine.exe";
        /// <summary>
        /// An empty value makes UpdateEngine.Run skip all network work and report local mode.
        /// </summary>
        public string ManifestUrl = "";
        public string UpdateBaseUrl = "";
        public string ServerHost = "127.0.0.1";
        public int ServerPort = 7171;
        public string DiscordUrl = "";
        public string WebsiteUrl = "";
        public string NewsUrl = "";
        public bool AutoCheck = true;

        /// <summary>
        /// Reads key=value lines, skipping blank lines and lines starting with # or ;. Keys match
        /// case-insensitively, and the value is everything after the first =, so 'a=b=c' sets a to
        /// 'b=c'. Unknown keys are ignored, and a repeated key keeps its last value.
        /// </summary>
        public static LauncherConfig Load(string path)
        {
            LauncherConfig config = new LauncherConfig();
            if (!File.Exists(path)) return config;
            foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int index = line.IndexOf('=');
                // index <= 0 drops lines with no = as well as lines that start with =, which would
                // give an empty key.
                if (index <= 0) continue;
                string key = line.Substring(0, index).Trim().ToLowerInvariant();
                string value = line.Substring(index + 1).Trim();
                switch (key)
                {
                    // clientexecutable is accepted as a second key for the DirectX executable.
                    case "clientexecutable": case "directxexecutable": config.DirectXExecutable = value; break;
                    case "openglexecutable": config.OpenGLExecutable = value; break;
                    case "wineexecutable": config.WineExecutable = value; break;
                    case "manifesturl": config.ManifestUrl = value; break;
                    case "updatebaseurl": config.UpdateBaseUrl = value; break;
                    case "serverhost": config.ServerHost = value; break;
                    // A non-numeric port keeps the previous value (7171 by default); range
                    // checking is left to Validate.
                    case "serverport": { int port; if (int.TryParse(value, out port)) config.ServerPort = port; break; }
                    case "discordurl": config.DiscordUrl = value; break;
                    case "websiteurl": config.WebsiteUrl = value; break;
                    case "newsurl": config.NewsUrl = value; break;
                    // bool.TryParse accepts only true or false in any letter case; values such as
                    // yes or 1 leave AutoCheck unchanged.
                    case "autocheck": { bool enabled; if (bool.TryParse(value, out enabled)) config.AutoCheck = enabled; break; }
                }
            }
            return config;
        }

        /// <summary>
        /// Throws on the first problem found. Each executable goes through SafeLocalPath first, so
        /// an empty or escaping name raises InvalidDataException before any existence check.
        /// </summary>
        public void Validate(string root)
        {
            string dx = SafeLocalPath(root, DirectXExecutable);
            if (!File.Exists(dx)) throw new FileNotFoundException("Nie znaleziono klienta DirectX.", dx);
            string gl = SafeLocalPath(root, OpenGLExecutable);
            if (!File.Exists(gl)) throw new FileNotFoundException("Nie znaleziono klienta OpenGL.", gl);
            string wine = SafeLocalPath(root, WineExecutable);
            if (!File.Exists(wine)) throw new FileNotFoundException("Nie znaleziono klienta zgodnego z Wine.", wine);
            if (ServerPort < 1 || ServerPort > 65535) throw new InvalidDataException("ServerPort musi mieścić się w zakresie 1-65535.");
        }

        /// <summary>
        /// Compares ignoring case: WINE and GL select those executables, and any other value, null
        /// included, falls back to DirectX. Returns the configured relative name, not a resolved
        /// path.
        /// </summary>
        public string GetClientExecutable(string renderer)
        {
            if (string.Equals(renderer, "WINE", StringComparison.OrdinalIgnoreCase)) return WineExecutable;
            return string.Equals(renderer, "GL", StringComparison.OrdinalIgnoreCase) ? OpenGLExecutable : DirectXExecutable;
        }

        public static string SafeLocalPath(string root, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) throw new InvalidDataException("Pusta ścieżka w konfiguracji launchera.");
            // The trailing separator makes the prefix test match whole folder names: with root
            // C:\game, the path C:\gameextra\x.exe does not start with C:\game\ and is rejected.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Forward slashes become the platform separator, and GetFullPath collapses ..
            // segments, so '../x.exe' under C:\game resolves to C:\x.exe and fails the check
            // below. A rooted relativePath replaces rootFull in Path.Combine and is likewise
            // rejected unless it lies under the root.
            string full = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Niedozwolona ścieżka poza katalogiem klienta: " + relativePath);
            return full;
        }
    }

    /// <summary>
    /// Wine's ntdll exports wine_get_version and native Windows ntdll does not. On Windows the
    /// first call therefore throws EntryPointNotFoundException, which counts as not Wine, as does a
    /// library that cannot be loaded.
    /// </summary>
    internal static class LauncherEnvironment
    {
        [DllImport("ntdll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "wine_get_version")]
        private static extern IntPtr wine_get_version();

        public static bool IsWine()
        {
            try { return wine_get_version() != IntPtr.Zero; }
            catch (EntryPointNotFoundException) { return false; }
            catch (DllNotFoundException) { return false; }
        }
    }

    /// <summary>
    /// One file line as filled in by UpdateManifest.Parse: RelativePath uses forward slashes,
    /// Sha256 is 64 lowercase characters, and Size is the expected length in bytes.
    /// </summary>
    internal sealed class ManifestEntry
    {
        public string RelativePath;
        public string Sha256;
        public long Size;
    }

    internal sealed class UpdateManifest
    {
        public string Version = "";
        public string BaseUrl = "";
        public readonly List<ManifestEntry> Files = new List<ManifestEntry>();

        /// <summary>
        /// Carriage returns are stripped so CRLF and LF text parse alike. After the exact header
        /// line come version|value, baseUrl|value and file|sha256|size|path lines. Blank and #
        /// lines are skipped, and any other line is silently ignored.
        /// </summary>
        public static UpdateManifest Parse(string text)
        {
            UpdateManifest result = new UpdateManifest();
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != "NORVITEC-MANIFEST-1") throw new InvalidDataException("Serwer aktualizacji zwrócił nieobsługiwany manifest.");
            for (int index = 1; index < lines.Length; index++)
            {
                string line = lines[index].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('|');
                // For version and baseUrl only the second field is kept, so a value containing |
                // is cut at it; a later repeat overwrites an earlier one.
                if (parts.Length >= 2 && parts[0] == "version") result.Version = parts[1].Trim();
                else if (parts.Length >= 2 && parts[0] == "baseUrl") result.BaseUrl = parts[1].Trim();
                else if (parts.Length == 4 && parts[0] == "file")
                {
                    long size;
                    // NumberStyles.None accepts digits only, and this field is not trimmed: '1024'
                    // parses, while ' 1024', '-1' or '1,024' throw.
                    if (!long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out size)) throw new InvalidDataException("Nieprawidłowy rozmiar pliku w manifeście.");
                    ManifestEntry entry = new ManifestEntry { Sha256 = parts[1].Trim().ToLowerInvariant(), Size = size, RelativePath = parts[3].Trim().Replace('\\', '/') };
                    // Only the hash length and a non-empty path are checked here; Run later
                    // confines the path to the client root through SafeLocalPath.
                    if (entry.Sha256.Length != 64 || entry.RelativePath.Length == 0) throw new InvalidDataException("Nieprawidłowy wpis pliku w manifeście.");
                    result.Files.Add(entry);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Sent as the UserState of BackgroundWorker.ReportProgress; Percent repeats the reported
    /// percentage next to a status text.
    /// </summary>
    internal sealed class UpdateProgress
    {
        public int Percent;
        public string Message;
    }

    /// <summary>
    /// Version stays null in local mode because Run returns before fetching a manifest;
    /// DownloadedFiles counts only the files installed in the current run.
    /// </summary>
    internal sealed class UpdateResult
    {
        public int DownloadedFiles;
        public string Version;
    }

    /// <summary>
    /// Carries the manifest path of the file whose final swap failed. Deriving from IOException
    /// lets handlers that catch IOException still receive it.
    /// </summary>
    internal sealed class UpdateInstallException : IOException
    {
        public readonly string RelativePath;
        public UpdateInstallException(string relativePath, Exception innerException) : base("Nie można zaktualizować pliku: " + relativePath, innerException) { RelativePath = relativePath; }
    }

    internal sealed class TimeoutWebClient : WebClient
    {
        private readonly int timeoutMilliseconds;
        public TimeoutWebClient(int timeoutMilliseconds)
        {
            this.timeoutMilliseconds = timeoutMilliseconds;
            Encoding = Encoding.UTF8;
            Headers[HttpRequestHeader.UserAgent] = "ZenteRa/1.3";
        }
        /// <summary>
        /// Timeout bounds the wait for the response, while ReadWriteTimeout bounds each read of the
        /// body, so a stalled download also fails. Keep-alive is off, so the connection closes
        /// after each request, and gzip or deflate replies are decompressed automatically.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = timeoutMilliseconds;
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) { http.ReadWriteTimeout = timeoutMilliseconds; http.KeepAlive = false; http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; }
            return request;
        }
    }

    /// <summary>
    /// Appends timestamped UTC lines to launcher.log; Write does nothing until Initialize has set
    /// the path.
    /// </summary>
    internal static class LauncherLog
    {
        private static readonly object Sync = new object();
        private static string path;

        public static void Initialize(string root)
        {
            path = Path.Combine(root, "launcher.log");
            Write("Launcher started on " + Environment.OSVersion + ", CLR " + Environment.Version);
        }

        public static void Write(string message)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // The lock serializes appends from concurrent threads in this process; any I/O
                // failure is swallowed, so a logging error never reaches the caller.
                lock (Sync)
                {
                    File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " UTC | " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Holds the client root and settings; Run performs one complete check-and-update pass with
    /// them.
    /// </summary>
    internal sealed class UpdateEngine
    {
        private readonly string root;
        private readonly LauncherConfig config;
        public UpdateEngine(string root, LauncherConfig config) { this.root = root; this.config = config; }

        /// <summary>
        /// Reports progress through the worker, so the worker must have WorkerReportsProgress
        /// enabled or ReportProgress throws. Network, parse, verification and install errors go to
        /// the caller. Files installed before an error stay in place while the version file is left
        /// unchanged, so when the remote version differs the next run compares hashes again.
        /// </summary>
        public UpdateResult Run(BackgroundWorker worker, bool fullScan)
        {
            UpdateResult result = new UpdateResult();
            if (string.IsNullOrWhiteSpace(config.ManifestUrl)) { worker.ReportProgress(100, new UpdateProgress { Percent = 100, Message = "Tryb lokalny — klient jest gotowy." }); return result; }
            LauncherLog.Write("Update check started (fullScan=" + fullScan + ").");
            worker.ReportProgress(2, new UpdateProgress { Percent = 2, Message = "Pobieranie manifestu..." });
            string manifestText;
            using (WebClient client = CreateWebClient(15000)) manifestText = client.DownloadString(config.ManifestUrl);
            UpdateManifest manifest = UpdateManifest.Parse(manifestText);
            result.Version = manifest.Version;
            string baseUrl = config.UpdateBaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = manifest.BaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl)) { Uri manifestUri = new Uri(config.ManifestUrl); baseUrl = new Uri(manifestUri, ".").AbsoluteUri; }
            string installedVersion = ReadLocalVersion();
            // Fast scan trusts file sizes alone. It applies only when no full scan was requested
            // and the version saved by an earlier completed run equals the manifest version.
            bool fastScan = !fullScan && !string.IsNullOrWhiteSpace(installedVersion) && string.Equals(installedVersion, manifest.Version, StringComparison.OrdinalIgnoreCase);
            LauncherLog.Write("Remote version=" + manifest.Version + ", local version=" + (string.IsNullOrWhiteSpace(installedVersion) ? "<none>" : installedVersion) + ", fastScan=" + fastScan + ".");
            List<ManifestEntry> stale = new List<ManifestEntry>();
            for (int index = 0; index < manifest.Files.Count; index++)
            {
                ManifestEntry entry = manifest.Files[index];
                string local = LauncherConfig.SafeLocalPath(root, entry.RelativePath);
                bool current = false;
                if (File.Exists(local))
                {
                    FileInfo info = new FileInfo(local);
                    // A size mismatch short-circuits the &&, so no hash is computed; a file of the
                    // right size is hashed unless fast scan is on.
                    current = info.Length == entry.Size && (fastScan || HashMatches(local, entry.Sha256));
                }
                if (!current) stale.Add(entry);
                // Checking fills 3-20 percent. With 10 files, the fifth (index 4) gives 3 +
                // (int)(17.0 * 5 / 10) = 11. The Count == 0 test avoids dividing by zero for an
                // empty manifest.
                int percent = 3 + (manifest.Files.Count == 0 ? 0 : (int)(17.0 * (index + 1) / manifest.Files.Count));
                worker.ReportProgress(percent, new UpdateProgress { Percent = percent, Message = "Sprawdzanie plików: " + (index + 1) + "/" + manifest.Files.Count });
            }
            // With nothing to fetch, the remote version is still recorded, which enables fast
            // scans on later runs.
            if (stale.Count == 0) { SaveVersion(manifest.Version); worker.ReportProgress(100, new UpdateProgress { Percent = 100, Message = "Wszystkie pliki są aktualne." }); return result; }
            for (int index = 0; index < stale.Count; index++)
            {
                ManifestEntry entry = stale[index];
                string local = LauncherConfig.SafeLocalPath(root, entry.RelativePath);
                // The download goes to a sibling temporary name so a partial transfer does not
                // overwrite the live file; any leftover from an earlier failed run is deleted
                // first.
                string temporary = local + ".norvitec-download";
                string backup = local + ".norvitec-backup";
                // Creates missing parent folders for files that live in subdirectories.
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                if (File.Exists(temporary)) File.Delete(temporary);
                Uri uri = BuildFileUri(baseUrl, entry.RelativePath);
                // Downloading fills 20-95 percent, measured before each file. With 4 stale
                // files, the third (index 2) reports 20 + (int)(75.0 * 2 / 4) = 57.
                worker.ReportProgress(20 + (int)(75.0 * index / stale.Count), new UpdateProgress { Percent = 20 + (int)(75.0 * index / stale.Count), Message = "Pobieranie: " + entry.RelativePath });
                using (WebClient client = CreateWebClient(60000)) client.DownloadFile(uri, temporary);
                FileInfo downloaded = new FileInfo(temporary);
                // Size is checked first, so a wrong-length file is rejected without hashing it.
                // Any mismatch aborts the whole update, leaving the remaining files for the next
                // run.
                if (downloaded.Length != entry.Size || !HashMatches(temporary, entry.Sha256)) { File.Delete(temporary); throw new InvalidDataException("Weryfikacja pliku nie powiodła się: " + entry.RelativePath); }
                // Only IOException is wrapped; other exceptions from the swap, such as
                // UnauthorizedAccessException, propagate unchanged.
                try { InstallDownloadedFile(temporary, local, backup); }
                catch (IOException installError) { LauncherLog.Write("Install failed for " + entry.RelativePath + ": " + installError); throw new UpdateInstallException(entry.RelativePath, installError); }
                result.DownloadedFiles++;
            }
            SaveVersion(manifest.Version);
            worker.ReportProgress(100, new UpdateProgress { Percent = 100, Message = "Aktualizacja zakończona. Pobrano plików: " + result.DownloadedFiles });
            LauncherLog.Write("Update check completed. Downloaded files: " + result.DownloadedFiles + ".");
            return result;
        }

        /// <summary>
        /// A missing or unreadable version file yields an empty string, which turns fast scan off.
        /// </summary>
        private string ReadLocalVersion()
        {
            string path = Path.Combine(root, ".norvitec-version");
            if (!File.Exists(path)) return "";
            try { return File.ReadAllText(path, Encoding.UTF8).Trim(); } catch { return ""; }
        }

        /// <summary>
        /// An empty manifest version writes nothing, so the previously stored version, if any,
        /// stays in place.
        /// </summary>
        private void SaveVersion(string version)
        {
            if (!string.IsNullOrWhiteSpace(version)) File.WriteAllText(Path.Combine(root, ".norvitec-version"), version, Encoding.UTF8);
        }

        private static WebClient CreateWebClient(int timeoutMilliseconds)
        {
            return new TimeoutWebClient(timeoutMilliseconds);
        }

        /// <summary>
        /// File.Move throws when the destination exists, so the current file is first moved aside
        /// to the backup name, then the download is moved in and the backup deleted. If either of
        /// those two steps throws, any new target is removed and the backup is moved back before
        /// rethrowing. A stale backup is deleted first because it would block the move aside.
        /// </summary>
        private static void InstallDownloadedFile(string temporaryPath, string localPath, string backupPath)
        {
            if (!File.Exists(localPath)) { File.Move(temporaryPath, localPath); return; }
            if (File.Exists(backupPath)) File.Delete(backupPath);
            File.Move(localPath, backupPath);
            try
            {
                File.Move(temporaryPath, localPath);
                File.Delete(backupPath);
            }
            catch
            {
                if (File.Exists(localPath)) File.Delete(localPath);
                if (File.Exists(backupPath)) File.Move(backupPath, localPath);
                throw;
            }
        }

        private static Uri BuildFileUri(string baseUrl, string relativePath)
        {
            string path = "";
            string[] parts = relativePath.Replace('\\', '/').Split('/');
            for (int index = 0; index < parts.Length; index++) { if (index > 0) path += "/"; path += Uri.EscapeDataString(parts[index]); }
            return new Uri(baseUrl.TrimEnd('/') + "/" + path);
        }

        /// <summary>
        /// Streams the whole file through SHA-256, builds two lowercase hex characters per byte,
        /// and compares the result with the expected text ignoring case.
        /// </summary>
        private static bool HashMatches(string path, string expected)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(64);
                foreach (byte value in hash) builder.Append(value.ToString("x2"));
                return string.Equals(builder.ToString(), expected, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Owner-drawn button with hover, pressed, disabled and focus looks; Primary switches to the
    /// green palette, and LinkStyle draws text only.
    /// </summary>
    internal sealed class NorvitecButton : Control
    {
        public bool Primary;
        public bool LinkStyle;
        public Color AccentColor = Color.FromArgb(79, 146, 70);
        private bool hover;
        private bool pressed;

        public NorvitecButton()
        {
            // Double-buffered user painting with ResizeRedraw avoids flicker and repaints on
            // resize. SupportsTransparentBackColor must be set before BackColor becomes
            // Transparent, and Selectable with TabStop lets keyboard focus reach the control.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            SetStyle(ControlStyles.Selectable, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Font = new Font("Consolas", 9F, FontStyle.Regular);
            ForeColor = Color.FromArgb(232, 222, 195);
            Height = 38;
        }
        /// <summary>
        /// The mouse handlers update hover and pressed and invalidate so that OnPaint shows the new
        /// state; leaving the control also clears pressed.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter or Space raise Click as a standard button would; SuppressKeyPress keeps the
            // key from also producing a character.
            if (Enabled && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)) { e.Handled = true; e.SuppressKeyPress = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Colour states layer in order: hover lightens, pressed then darkens that result, and
        /// disabled replaces both. The rectangle is one pixel smaller than the control because
        /// DrawRectangle draws one pixel past its width and height.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.None;
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            Color background = Primary ? Color.FromArgb(27, 56, 31) : Color.FromArgb(26, 29, 30);
            Color lower = Primary ? Color.FromArgb(30, 65, 31) : Color.FromArgb(18, 21, 23);
            if (hover) { background = ControlPaint.Light(background, .16F); lower = ControlPaint.Light(lower, .08F); }
            if (pressed) { background = ControlPaint.Dark(background, .12F); lower = ControlPaint.Dark(lower, .12F); }
            if (!Enabled) { background = Color.FromArgb(43, 43, 43); lower = Color.FromArgb(29, 29, 29); }
            // Link style paints no fill or border, only the text, plus an underline from a quarter
            // to three quarters of the width when the button is primary or hovered.
            if (LinkStyle)
            {
                Color linkColor = !Enabled ? Color.FromArgb(105, 112, 116) : (Primary || hover ? AccentColor : Color.FromArgb(168, 180, 184));
                TextRenderer.DrawText(graphics, Text, Font, rect, linkColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                if (Primary || hover) using (Pen line = new Pen(linkColor)) graphics.DrawLine(line, Width / 4, Height - 5, Width * 3 / 4, Height - 5);
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(rect, -3, -3), linkColor, BackColor);
                return;
            }
            using (SolidBrush fill = new SolidBrush(background))
            using (Pen border = new Pen(!Enabled ? Color.FromArgb(58, 60, 60) : hover ? AccentColor : (Primary ? Color.FromArgb(77, 140, 64) : Color.FromArgb(66, 76, 79))))
            { graphics.FillRectangle(fill, rect); graphics.DrawRectangle(border, rect); }
            TextRenderer.DrawText(graphics, Text, Font, rect, Enabled ? ForeColor : Color.FromArgb(115,115,115), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(rect, -4, -4), ForeColor, background);
        }
    }

    internal sealed class NorvitecProgress : Control
    {
        private int value;
        /// <summary>
        /// The setter clamps to 0-100, so a raw 120 becomes 100 and the fill cannot run past the
        /// border; each change repaints.
        /// </summary>
        public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        public NorvitecProgress() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Height = 15; }
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = new Rectangle(0,0,Width-1,Height-1);
            using (SolidBrush back = new SolidBrush(Color.FromArgb(11,13,15))) e.Graphics.FillRectangle(back, rect);
            using (Pen border = new Pen(Color.FromArgb(66,76,79))) e.Graphics.DrawRectangle(border, rect);
            // The fill sits inside a 2-pixel inset: Width 204 at Value 50 gives (int)(200 * 0.5) =
            // 100 pixels. A zero width skips the gradient brush, which cannot be built on an empty
            // rectangle.
            int width = (int)((Width-4) * (value / 100.0));
            if (width > 0)
            {
                Rectangle fill = new Rectangle(2,2,width,Height-4);
                using (LinearGradientBrush brush = new LinearGradientBrush(fill, Color.FromArgb(66,136,53), Color.FromArgb(35,82,35), 90F)) e.Graphics.FillRectangle(brush, fill);
            }
        }
    }

    /// <summary>
    /// Data-only types with lowercase settable properties and no behaviour; array properties stay
    /// null unless assigned, so any reader must allow for missing layers, lights or embers.
    /// </summary>
    internal sealed class TavernSceneDefinition
    {
        public int width { get; set; }
        public int height { get; set; }
        public string background { get; set; }
        public string atlas { get; set; }
        public TavernLayer[] layers { get; set; }
        public TavernLight[] lights { get; set; }
        public TavernEmber[] embers { get; set; }
    }
    internal sealed class TavernEmber { public int x { get; set; } public int y { get; set; } public int width { get; set; } public int height { get; set; } }
    internal sealed class TavernLight { public int x { get; set; } public int y { get; set; } public int radius { get; set; } public bool sparks { get; set; } public double strength { get; set; } }
    /// <summary>
    /// frames and reverseFrames hold atlas rectangles as x, y, width, height, and path holds x, y
    /// points in scene units.
    /// </summary>
    internal sealed class TavernLayer
    {
        public string name { get; set; }
        public int frameMs { get; set; }
        public int[][] frames { get; set; }
        public int[][] reverseFrames { get; set; }
        public int drawWidth { get; set; }
        public int drawHeight { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int travelMs { get; set; }
        public int[][] path { get; set; }
    }
}
