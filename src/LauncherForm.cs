/*
 * Builds a borderless launcher window in code at a fixed layout and drives the update check,
 * server ping, renderer and language choice, and game start. The constructor runs in a set order:
 * logging starts, the controls are created, the saved language is applied over the Polish texts
 * the controls are built with, then launcher.ini is loaded and validated before assets, the
 * version label, the server check and an optional automatic update. Updates run on a
 * BackgroundWorker whose progress and completion handlers update the status bar. The server check
 * runs on the thread pool and posts its result back with BeginInvoke. The ready flag is cleared
 * during updates and after configuration errors, and it gates both the play button and LaunchGame.
 * User choices are stored as key=value lines in launcher-user.ini.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CyvaTor
{
    // The launcher renders and animates the complete scene itself.
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Base directory that every path here is combined with: launcher.ini, launcher-user.ini,
        /// the version file and the scene folder. It is also the working directory of the started
        /// client.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Assigned in the constructor from launcher.ini. The update worker, the server check, the
        /// link buttons and LaunchGame all read it.
        /// </summary>
        private LauncherConfig config;

        private TavernScene tavern;
        private Label logo, serverState, statusText, versionText;
        private NorvitecProgress progress;
        private NorvitecButton playButton, repairButton, discordButton, websiteButton;
        private NorvitecButton directXButton, openGLButton, wineButton, polishButton, englishButton;
        private ToolTip rendererHelp;
        /// <summary>
        /// One worker is reused for every update run. StartUpdate checks IsBusy, so two runs never
        /// overlap.
        /// </summary>
        private BackgroundWorker updateWorker;
        /// <summary>
        /// Holds DX, GL or WINE. SelectRenderer and LoadRendererPreference only produce these three
        /// values, and UpdateRendererButtons compares against them.
        /// </summary>
        private string selectedRenderer = "DX";
        /// <summary>
        /// Holds en or pl. Translate changes text only for en, so pl shows the source texts
        /// unchanged.
        /// </summary>
        private string language = "en";
        /// <summary>
        /// Factor of at most 1, applied once when the window doesn't fit the screen.
        /// PaintBackground multiplies its strip by it so the strip lines up with the scaled
        /// controls.
        /// </summary>
        private float interfaceScale = 1f;
        /// <summary>
        /// Untranslated text of each bound control. ApplyLanguage always translates from this
        /// source, so switching back to pl restores the Polish texts and an already translated
        /// string is never translated again.
        /// </summary>
        private readonly Dictionary<Control, string> originalTexts = new Dictionary<Control, string>();
        /// <summary>
        /// Press position in form coordinates, kept for the whole drag.
        /// </summary>
        private Point dragOrigin;
        /// <summary>
        /// applyingLanguage silences the TextChanged hooks from BindLanguage while translated text
        /// is being written. currentUpdateIsManual decides whether an update failure opens a
        /// dialog.
        /// </summary>
        private bool dragging, ready, currentUpdateIsManual, applyingLanguage;

        // --- Polish to English translations ---
        private static readonly string[,] translations = new string[,]
        {
            { "PRZYSTAŃ WĘDROWCÓW", "TRAVELLERS' REST" },
            { "Klasyczna przygoda rozwijana o autorskie systemy,\r\nsezony oraz świat tworzony razem z graczami.", "A classic adventure with custom systems,\r\nseasons and a world shaped together with players." },
            { "Nie udało się sprawdzić aktualizacji. Możesz uruchomić obecną wersję lub spróbować ponownie.", "Update check failed. Play the current version or try again." },
            { "Serwer aktualizacji zwrócił nieobsługiwany manifest.", "Update server returned an unsupported manifest." },
            { "ServerPort musi mieścić się w zakresie 1-65535.", "ServerPort must be between 1 and 65535." },
            { "Niedozwolona ścieżka poza katalogiem klienta: ", "Path outside the client directory is not allowed: " },
            { "Aktualizacja zakończona. Pobrano plików: ", "Update complete. Files downloaded: " },
            { "Nieprawidłowy rozmiar pliku w manifeście.", "Invalid file size in manifest." },
            { "OpenGL — użyj przy problemach z DirectX.", "OpenGL — use if DirectX has problems." },
            { "Nie znaleziono klienta zgodnego z Wine.", "Wine-compatible client not found." },
            { "Pusta ścieżka w konfiguracji launchera.", "Empty path in launcher configuration." },
            { "Wybrano Linux/Wine — silnik zgodności.", "Linux/Wine selected — compatibility engine." },
            { "DirectX — domyślny silnik dla Windows.", "DirectX — default engine for Windows." },
            { "Nieprawidłowy wpis pliku w manifeście.", "Invalid file entry in manifest." },
            { "Nie udało się sprawdzić aktualizacji", "Could not check for updates" },
            { "Nie można zaktualizować pliku: ", "Could not update file: " },
            { "Zamknij grę i inne uruchomione kopie launchera, a następnie spróbuj ponownie.", "Close the game and any other launcher instances, then try again." },
            { "Weryfikacja pliku nie powiodła się: ", "File verification failed: " },
            { "Szczegóły zapisano w launcher.log.", "Details saved to launcher.log." },
            { "Tryb lokalny — klient jest gotowy.", "Local mode — client is ready." },
            { "Wybrano OpenGL — tryb zgodności.", "OpenGL selected — compatibility mode." },
            { "Wybrano DirectX — tryb domyślny.", "DirectX selected — default mode." },
            { "Silnik zgodności dla Linux/Wine.", "Compatibility engine for Linux/Wine." },
            { "Nie udało się uruchomić klienta", "Could not launch the client" },
            { "Nie znaleziono klienta DirectX.", "DirectX client not found." },
            { "Nie znaleziono klienta OpenGL.", "OpenGL client not found." },
            { "Klient nie został uruchomiony.", "The client did not start." },
            { "Gotowy do sprawdzenia plików.", "Ready to check files." },
            { "Przygotowywanie launchera...", "Preparing launcher..." },
            { "Wszystkie pliki są aktualne.", "All files are up to date." },
            { "WEJDŹ DO ŚWIATA DALTETRAA", "ENTER THE WORLD OF DALTETRA" },
            { "Pobieranie manifestu...", "Downloading manifest..." },
            { "Sprawdzanie plików: ", "Checking files: " },
            { "Błąd konfiguracji: ", "Configuration error: " },
            { "STATUS SERWERA", "SERVER STATUS" },
            { "SPRAWDZANIE...", "CHECKING..." },
            { "SILNIK GRAFIKI", "GRAPHICS ENGINE" },
            { "Wersja lokalna", "Local version" },
            { "SPRAWDŹ PLIKI", "CHECK FILES" },
            { "Pobieranie: ", "Downloading: " },
            { "Wersja: ", "Version: " },
            { "STRONA", "WEBSITE" },
            { "GRAJ", "PLAY" }
        };

        public LauncherForm(string root)
        {
            this.root = root;
            // Logging is set up first so that later failures, including preference and
            // configuration errors, can be written.
            LauncherLog.Initialize(root);
            // The controls must exist before BindLanguage walks the control tree and before any
            // SetStatus or SetReady call.
            InitializeWindow();
            try
            {
                // Language is read before the configuration so texts are translated even when
                // launcher.ini fails. The last Language line wins, and a missing or unreadable
                // file keeps en.
                string prefsPath = Path.Combine(root, "launcher-user.ini");
                if (File.Exists(prefsPath))
                    foreach (string line in File.ReadAllLines(prefsPath))
                    {
                        string trimmed = line.Trim();
                        if (string.Equals(trimmed, "Language=en", StringComparison.OrdinalIgnoreCase)) language = "en";
                        else if (string.Equals(trimmed, "Language=pl", StringComparison.OrdinalIgnoreCase)) language = "pl";
                    }
            }
            catch (Exception ex) { LauncherLog.Write("Language load failed: " + ex.Message); }
            // Records the source text of the form and each child control, then shows them in the
            // chosen language. Texts set later, such as status messages, are translated by the
            // TextChanged hooks this installs.
            BindLanguage(this);
            ApplyLanguage();
            try
            {
                // An exception from Load, Validate or any step below lands in the catch, which
                // shows a configuration error and leaves play disabled. When Load itself failed,
                // repair and the link buttons, which read config, are disabled as well.
                config = LauncherConfig.Load(Path.Combine(root, "launcher.ini"));
                config.Validate(root);
                selectedRenderer = LoadRendererPreference();
                LoadVisualAssets();
                UpdateRendererButtons();
                LoadLocalVersion();
                // Play stays off until the automatic update completes; without AutoCheck the else
                // branch enables it at once.
                SetReady(false);
                // Returns immediately, so the server ping runs alongside the update.
                CheckServerAsync();
                // false marks the run as automatic: a failure is only logged and shown in the
                // status bar, with no dialog.
                if (config.AutoCheck) StartUpdate(false);
                else { SetStatus("Gotowy do sprawdzenia plików.", 0); SetReady(true); }
            }
            catch (Exception ex) { SetStatus("Błąd konfiguracji: " + ex.Message, 0); SetReady(false); if (config == null) repairButton.Enabled = discordButton.Enabled = websiteButton.Enabled = false; }
        }

        // Freezes the scene at the given preview time.
        internal void SetScenePreviewTime(long milliseconds)
        {
            // Negative times are clamped to 0, and the scene is stopped so the frame stays at that
            // moment.
            tavern.PreviewTime = Math.Max(0, milliseconds);
            tavern.SetRunning(false);
        }

        #region Visual interface

        private void InitializeWindow()
        {
            Text = "ZenteRa";
            ClientSize = new Size(1240, 800);
            // The window has no system frame, so the top bar provides dragging, minimize and
            // close.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            BackColor = Color.FromArgb(12, 14, 17);
            DoubleBuffered = true;
            // All bounds below are fixed pixel values for a 1240×800 client area. Automatic
            // scaling is off, and the only scaling is the Scale call at the end.
            AutoScaleMode = AutoScaleMode.None;

            Panel topBar = new Panel { Bounds = new Rectangle(0, 0, 1240, 38), BackColor = Color.FromArgb(225, 12, 14, 17) };
            // Both the bar and its title get the drag handlers, so pressing either one moves the
            // window.
            topBar.MouseDown += BeginDrag; topBar.MouseMove += ContinueDrag; topBar.MouseUp += EndDrag;
            Controls.Add(topBar);
            Label topTitle = MakeLabel("DALTETRA  •  LAUNCHER", 12, FontStyle.Bold, Color.FromArgb(202, 178, 125));
            topTitle.Bounds = new Rectangle(18, 8, 300, 25);
            topTitle.MouseDown += BeginDrag; topTitle.MouseMove += ContinueDrag; topTitle.MouseUp += EndDrag;
            topBar.Controls.Add(topTitle);
            // The PL and EN buttons switch language. Which one is highlighted is set in
            // ApplyLanguage, not here.
            polishButton = new NorvitecButton();
            polishButton.Text = "PL";
            polishButton.Bounds = new Rectangle(1064, 4, 40, 29);
            polishButton.Click += delegate { SelectLanguage("pl"); };
            topBar.Controls.Add(polishButton);
            englishButton = new NorvitecButton();
            englishButton.Text = "EN";
            englishButton.Bounds = new Rectangle(1108, 4, 40, 29);
            englishButton.Click += delegate { SelectLanguage("en"); };
            topBar.Controls.Add(englishButton);
            NorvitecButton minimize = new NorvitecButton { Text = "—", Font = new Font("Segoe UI", 10, FontStyle.Bold), Bounds = new Rectangle(1160, 4, 34, 29) };
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            topBar.Controls.Add(minimize);
            NorvitecButton close = new NorvitecButton { Text = "×", Font = new Font("Segoe UI", 11, FontStyle.Bold), Bounds = new Rectangle(1198, 4, 34, 29) };
            close.Click += delegate { Close(); };
            topBar.Controls.Add(close);

            Panel left = MakePanel(new Rectangle(4, 38, 272, 720));
            Controls.Add(left);
            logo = MakeLabel("DALTETRA", 42, FontStyle.Bold, Color.FromArgb(216, 184, 106));
            logo.Bounds = new Rectangle(12, 38, 248, 90);
            logo.BackColor = Color.Transparent;
            logo.Font = new Font("Georgia", 28, FontStyle.Bold);
            logo.TextAlign = ContentAlignment.MiddleCenter;
            left.Controls.Add(logo);
            Label tagline = MakeLabel("PRZYSTAŃ WĘDROWCÓW", 12, FontStyle.Regular, Color.FromArgb(221, 190, 122));
            tagline.Bounds = new Rectangle(12, 144, 248, 44);
            tagline.TextAlign = ContentAlignment.MiddleCenter;
            left.Controls.Add(tagline);

            Panel serverPanel = new Panel { Bounds = new Rectangle(16, 330, 240, 140), BackColor = Color.Transparent };
            left.Controls.Add(serverPanel);
            Label serverLbl = MakeLabel("STATUS SERWERA", 8, FontStyle.Bold, Color.FromArgb(142, 132, 111));
            serverLbl.Bounds = new Rectangle(8, 0, 224, 20);
            serverPanel.Controls.Add(serverLbl);
            serverState = MakeLabel("SPRAWDZANIE...", 11, FontStyle.Bold, Color.FromArgb(196, 177, 132));
            serverState.Bounds = new Rectangle(8, 24, 224, 25);
            serverPanel.Controls.Add(serverState);
            Label rendererLbl = MakeLabel("SILNIK GRAFIKI", 7.5f, FontStyle.Bold, Color.FromArgb(142, 132, 111));
            rendererLbl.Bounds = new Rectangle(8, 78, 224, 18);
            rendererLbl.TextAlign = ContentAlignment.MiddleCenter;
            serverPanel.Controls.Add(rendererLbl);
            // Each renderer button normalizes, saves and highlights its choice through
            // SelectRenderer.
            directXButton = new NorvitecButton { Text = "DX", LinkStyle = true, Font = new Font("Consolas", 10, FontStyle.Bold), Bounds = new Rectangle(24, 102, 52, 30) };
            directXButton.Click += delegate { SelectRenderer("DX"); };
            serverPanel.Controls.Add(directXButton);
            openGLButton = new NorvitecButton { Text = "GL", LinkStyle = true, Font = new Font("Consolas", 10, FontStyle.Bold), Bounds = new Rectangle(84, 102, 52, 30) };
            openGLButton.Click += delegate { SelectRenderer("GL"); };
            serverPanel.Controls.Add(openGLButton);
            wineButton = new NorvitecButton { Text = "WINE", LinkStyle = true, Font = new Font("Consolas", 9, FontStyle.Bold), Bounds = new Rectangle(144, 102, 70, 30) };
            wineButton.Click += delegate { SelectRenderer("WINE"); };
            serverPanel.Controls.Add(wineButton);
            // Tooltip texts aren't control Text, so BindLanguage can't see them. ApplyLanguage
            // sets them again in the chosen language.
            rendererHelp = new ToolTip();
            rendererHelp.SetToolTip(directXButton, "DirectX — domyślny silnik dla Windows.");
            rendererHelp.SetToolTip(openGLButton, "OpenGL — użyj przy problemach z DirectX.");
            rendererHelp.SetToolTip(wineButton, "Silnik zgodności dla Linux/Wine.");

            discordButton = new NorvitecButton { Text = "DISCORD", LinkStyle = true, Bounds = new Rectangle(144, 658, 112, 36) };
            // config is read at click time, because it is loaded only after InitializeWindow
            // returns.
            discordButton.Click += delegate { OpenUrl(config.DiscordUrl); };
            left.Controls.Add(discordButton);
            websiteButton = new NorvitecButton { Text = "STRONA", LinkStyle = true, Bounds = new Rectangle(16, 658, 112, 36) };
            websiteButton.Click += delegate { OpenUrl(config.WebsiteUrl); };
            left.Controls.Add(websiteButton);

            Panel statusBar = MakePanel(new Rectangle(4, 762, 1232, 34));
            Controls.Add(statusBar);
            // statusText is bound for translation, so every SetStatus message passes through
            // Translate.
            statusText = MakeLabel("Przygotowywanie launchera...", 8.5f, FontStyle.Regular, Color.FromArgb(208, 204, 192));
            statusText.Bounds = new Rectangle(12, 6, 485, 22);
            statusBar.Controls.Add(statusText);
            versionText = MakeLabel("Wersja lokalna", 8f, FontStyle.Regular, Color.FromArgb(130, 128, 121));
            versionText.Bounds = new Rectangle(18, 600, 236, 32);
            versionText.TextAlign = ContentAlignment.MiddleLeft;
            left.Controls.Add(versionText);
            progress = new NorvitecProgress();
            progress.Bounds = new Rectangle(512, 10, 702, 14);
            statusBar.Controls.Add(progress);

            // The repair button starts a full scan marked manual, so its failures open a dialog.
            repairButton = new NorvitecButton { Text = "SPRAWDŹ PLIKI", LinkStyle = true, Bounds = new Rectangle(34, 552, 204, 34) };
            repairButton.Click += delegate { StartUpdate(true); };
            left.Controls.Add(repairButton);
            // Enabled only through SetReady.
            playButton = new NorvitecButton { Text = "GRAJ", Primary = true, Font = new Font("Consolas", 12, FontStyle.Regular), Bounds = new Rectangle(34, 494, 204, 38) };
            playButton.Click += delegate { LaunchGame(); };
            left.Controls.Add(playButton);

            // The worker is created on the UI thread, so its ProgressChanged and
            // RunWorkerCompleted handlers run there and may touch controls directly.
            updateWorker = new BackgroundWorker();
            updateWorker.WorkerReportsProgress = true;
            updateWorker.DoWork += UpdateWorkerDoWork;
            updateWorker.ProgressChanged += UpdateWorkerProgress;
            updateWorker.RunWorkerCompleted += UpdateWorkerCompleted;

            tavern = new TavernScene();
            tavern.Bounds = new Rectangle(280, 38, 960, 720);
            Controls.Add(tavern);
            // The scene animates only while the window is shown and not minimized. Resize also
            // fires on minimize and restore, which pauses or resumes it.
            Shown += delegate { tavern.SetRunning(WindowState != FormWindowState.Minimized); };
            Resize += delegate { if (tavern != null) tavern.SetRunning(Visible && WindowState != FormWindowState.Minimized); };
            Paint += PaintBackground;
            // This ToolTip has no container, so it isn't disposed with the form; it is disposed
            // here.
            FormClosed += delegate { if (rendererHelp != null) rendererHelp.Dispose(); };

            Rectangle working = Screen.FromControl(this).WorkingArea;
            // The factor leaves a 24 px margin and never grows past 1. Example: a 1366×744 working
            // area gives min(1342/1240, 720/800), which is 0.9, so the whole layout shrinks to
            // 90%.
            interfaceScale = Math.Min(1f, Math.Min((working.Width - 24) / 1240f, (working.Height - 24) / 800f));
            if (interfaceScale < 1f) Scale(new SizeF(interfaceScale, interfaceScale));
        }

        private void LoadVisualAssets()
        {
            try
            {
                // A scene load failure is only logged; the launcher works without the scene.
                tavern.LoadScene(Path.Combine(root, "data", "images", "launcher-tavern"));
            }
            catch (Exception ex) { LauncherLog.Write("Tavern scene load failed: " + ex.Message); }
            // The window icon is taken from the DirectX client executable. Any failure keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(LauncherConfig.SafeLocalPath(root, config.DirectXExecutable)); } catch { }
            // A blank URL disables its link button, so OpenUrl never gets an empty address from a
            // click.
            discordButton.Enabled = !string.IsNullOrWhiteSpace(config.DiscordUrl);
            websiteButton.Enabled = !string.IsNullOrWhiteSpace(config.WebsiteUrl);
        }

        private static Image LoadImageWithoutLock(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (Image image = Image.FromStream(stream)) return new Bitmap(image);
        }

        private void LoadLocalVersion()
        {
            string path = Path.Combine(root, ".norvitec-version");
            // Without the file the label keeps its "Wersja lokalna" text.
            if (!File.Exists(path)) return;
            try
            {
                string version = File.ReadAllText(path, Encoding.UTF8).Trim();
                // Blank content also keeps the label text, and read errors are ignored.
                if (!string.IsNullOrWhiteSpace(version)) versionText.Text = FormatVersion(version);
            }
            catch { }
        }

        private static string FormatVersion(string version)
        {
            DateTime date;
            // Only the first ten characters are parsed, as year.month.day, and they are shown
            // reordered as day.month.year. A shorter string, or one whose prefix isn't a valid
            // date, shows "Wersja: —".
            if (version != null && version.Length >= 10 && DateTime.TryParseExact(version.Substring(0, 10), "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                return "Wersja: " + date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            return "Wersja: —";
        }

        #endregion

        private void StartUpdate(bool fullScan)
        {
            // Clicks during a running update are ignored.
            if (updateWorker.IsBusy) return;
            // Stored for the completion handler, which can no longer see the argument.
            currentUpdateIsManual = fullScan;
            SetReady(false);
            repairButton.Enabled = false;
            // Play and repair stay disabled until UpdateWorkerCompleted re-enables them.
            updateWorker.RunWorkerAsync(fullScan);
        }

        private void UpdateWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the bool given to RunWorkerAsync. Anything else counts as false, the
            // non-full scan.
            bool full = e.Argument is bool && (bool)e.Argument;
            // Runs on the worker thread with a fresh UpdateEngine for each run. The worker is
            // passed so the engine can report progress. An exception thrown here reaches
            // UpdateWorkerCompleted as e.Error.
            e.Result = new UpdateEngine(root, config).Run(updateWorker, full);
        }

        private void UpdateWorkerProgress(object sender, ProgressChangedEventArgs e)
        {
            // Only UpdateProgress payloads are shown; other user states are ignored.
            UpdateProgress update = e.UserState as UpdateProgress;
            if (update != null) SetStatus(update.Message, update.Percent);
        }

        private void UpdateWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Repair is re-enabled on both the failure and the success path.
            repairButton.Enabled = true;
            if (e.Error != null)
            {
                LauncherLog.Write("Update failed: " + e.Error);
                // The bar keeps its current value. Play is enabled again so the files already
                // present can still be started.
                SetStatus("Nie udało się sprawdzić aktualizacji. Możesz uruchomić obecną wersję lub spróbować ponownie.", progress.Value);
                SetReady(true);
                // Only runs started with the repair button open a dialog.
                if (currentUpdateIsManual)
                {
                    // Install errors name the relative path of the file and ask the user to close
                    // programs. Other errors show their own message. Dialog texts aren't bound
                    // controls, so they are translated here explicitly.
                    UpdateInstallException installError = e.Error as UpdateInstallException;
                    string message = installError == null
                        ? Translate(e.Error.Message)
                        : Translate("Nie można zaktualizować pliku: ") + installError.RelativePath + "\r\n\r\n" + Translate("Zamknij grę i inne uruchomione kopie launchera, a następnie spróbuj ponownie.");
                    MessageBox.Show(this, message + "\r\n\r\n" + Translate("Szczegóły zapisano w launcher.log."),
                        Translate("Nie udało się sprawdzić aktualizacji"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            UpdateResult result = e.Result as UpdateResult;
            try
            {
                // Newly downloaded assets become visible immediately.
                tavern.LoadScene(Path.Combine(root, "data", "images", "launcher-tavern"));
                // The scene resumes only if the window is visible and not minimized, the same rule
                // as the Resize handler.
                tavern.SetRunning(Visible && WindowState != FormWindowState.Minimized);
            }
            catch (Exception ex) { LauncherLog.Write("Tavern scene reload failed: " + ex.Message); }
            // A null result or blank version keeps the previous label.
            if (result != null && !string.IsNullOrWhiteSpace(result.Version)) versionText.Text = FormatVersion(result.Version);
            SetReady(true);
        }

        private void CheckServerAsync()
        {
            // BeginInvoke below needs the window handle, which Mono does not create before the
            // form is shown; without it a fast answer crashes the pool thread.
            if (!IsHandleCreated) CreateHandle();
            // The ping runs on a pool thread so a slow or unreachable host can't freeze the
            // window.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool online = false;
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        IAsyncResult result = client.BeginConnect(config.ServerHost, config.ServerPort, null, null);
                        // Online requires the connect to finish within 2500 ms with a connected
                        // socket. A refused connection signals the handle but leaves Connected
                        // false, so it counts as offline. On timeout the using block disposes the
                        // client and the state stays offline.
                        using (WaitHandle h = result.AsyncWaitHandle)
                            if (h.WaitOne(2500) && client.Connected)
                            {
                                // EndConnect completes the asynchronous connect that BeginConnect
                                // started.
                                client.EndConnect(result);
                                online = true;
                            }
                    }
                }
                catch (Exception ex) { LauncherLog.Write("Server status check failed: " + ex.Message); }
                // BeginInvoke posts the label update to the UI thread. A window that was already
                // disposed skips it.
                if (!IsDisposed) BeginInvoke((MethodInvoker)delegate
                {
                    // ONLINE and OFFLINE are not in the table, so they read the same in both
                    // languages.
                    serverState.Text = online ? "ONLINE" : "OFFLINE";
                    serverState.ForeColor = online ? Color.FromArgb(93, 205, 114) : Color.FromArgb(211, 82, 77);
                });
            });
        }

        private void LaunchGame()
        {
            // Ignores calls while an update runs or after a configuration error.
            if (!ready) return;
            try
            {
                // The configured executable for the chosen renderer is resolved against root
                // through SafeLocalPath.
                string executable = LauncherConfig.SafeLocalPath(root, config.GetClientExecutable(selectedRenderer));
                // With UseShellExecute false the executable is started directly. The working
                // directory is root, so relative paths used by the client resolve there.
                ProcessStartInfo info = new ProcessStartInfo(executable){WorkingDirectory=root, UseShellExecute=false};
                Process process = Process.Start(info);
                if (process == null) throw new InvalidOperationException("Klient nie został uruchomiony.");
                // The launcher closes only after a process was returned. On any exception it stays
                // open and shows the translated message.
                Close();
            }
            catch (Exception ex) { MessageBox.Show(this, Translate(ex.Message), Translate("Nie udało się uruchomić klienta"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private string LoadRendererPreference()
        {
            string preferences = Path.Combine(root, "launcher-user.ini");
            // Without the file, LauncherEnvironment.IsWine() picks the default, WINE or DX.
            if (!File.Exists(preferences)) return LauncherEnvironment.IsWine() ? "WINE" : "DX";
            foreach (string line in File.ReadAllLines(preferences, Encoding.UTF8))
            {
                string trimmed = line.Trim();
                // The first Renderer line holding DX, GL or WINE decides the result. Any other
                // value keeps scanning and ends at the same default as a missing file.
                if (trimmed.StartsWith("Renderer=", StringComparison.OrdinalIgnoreCase))
                {
                    string value = trimmed.Substring("Renderer=".Length).Trim();
                    if (string.Equals(value, "DX", StringComparison.OrdinalIgnoreCase)) return "DX";
                    if (string.Equals(value, "GL", StringComparison.OrdinalIgnoreCase)) return "GL";
                    if (string.Equals(value, "WINE", StringComparison.OrdinalIgnoreCase)) return "WINE";
                }
            }
            return LauncherEnvironment.IsWine() ? "WINE" : "DX";
        }

        private void SelectRenderer(string renderer)
        {
            // Anything other than WINE or GL, in any letter case, becomes DX.
            if (string.Equals(renderer, "WINE", StringComparison.OrdinalIgnoreCase)) selectedRenderer = "WINE";
            else selectedRenderer = string.Equals(renderer, "GL", StringComparison.OrdinalIgnoreCase) ? "GL" : "DX";
            SavePreference("Renderer", selectedRenderer);
            UpdateRendererButtons();
            // The status message keeps the current progress value.
            SetStatus(selectedRenderer == "WINE" ? "Wybrano Linux/Wine — silnik zgodności." :
                selectedRenderer == "GL" ? "Wybrano OpenGL — tryb zgodności." : "Wybrano DirectX — tryb domyślny.", progress.Value);
        }

        private void UpdateRendererButtons()
        {
            // Returns early if the renderer buttons haven't been built yet.
            if (directXButton == null || openGLButton == null || wineButton == null) return;
            directXButton.Primary = selectedRenderer == "DX";
            openGLButton.Primary = selectedRenderer == "GL";
            wineButton.Primary = selectedRenderer == "WINE";
            // Invalidate requests a repaint so the changed Primary state appears.
            directXButton.Invalidate(); openGLButton.Invalidate(); wineButton.Invalidate();
        }

        /// <summary>
        /// The flag and the button are always set together; LaunchGame checks the flag as well.
        /// </summary>
        private void SetReady(bool value) { ready = value; playButton.Enabled = value; }
        /// <summary>
        /// Assigning statusText.Text triggers its translation hook.
        /// </summary>
        private void SetStatus(string message, int percent) { statusText.Text = message; progress.Value = percent; }
        /// <summary>
        /// Process.Start with a URL string hands it to the shell's default handler. Failures are
        /// ignored.
        /// </summary>
        private void OpenUrl(string url) { if (string.IsNullOrWhiteSpace(url)) return; try { Process.Start(url); } catch { } }

        private void PaintBackground(object sender, PaintEventArgs e)
        {
            // Fills the area behind the left column. The rectangle is multiplied by interfaceScale
            // so it matches the scaled panel.
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(20,26,30))) e.Graphics.FillRectangle(brush,new RectangleF(0,38*interfaceScale,280*interfaceScale,720*interfaceScale));
            // The border is inset by 1 px on each side.
            using (Pen pen = new Pen(Color.FromArgb(70,80,82))) e.Graphics.DrawRectangle(pen,1,1,ClientSize.Width-3,ClientSize.Height-3);
        }

        private static Panel MakePanel(Rectangle bounds)
        {
            Panel panel = new Panel { Bounds = bounds, BackColor = Color.Transparent };
            // The border is drawn to Width-1 and Height-1 so its right and bottom edges fall
            // inside the panel.
            panel.Paint += delegate(object sender, PaintEventArgs e) { using (Pen p=new Pen(Color.FromArgb(52,62,65))) e.Graphics.DrawRectangle(p,0,0,panel.Width-1,panel.Height-1); };
            return panel;
        }

        private static Label MakeLabel(string text,float size,FontStyle style,Color color)
        {
            // AutoSize is off, so the Bounds set by callers fix the size.
            return new Label { Text=text, Font=new Font("Consolas",size,style), ForeColor=color, BackColor=Color.Transparent, AutoSize=false };
        }

        private void BeginDrag(object sender,MouseEventArgs e){ if(e.Button==MouseButtons.Left){dragging=true;dragOrigin=PointToClient(((Control)sender).PointToScreen(e.Location));} }
        /// <summary>
        /// The cursor's screen position minus the press offset, taken in form coordinates so the
        /// title works like the bar, keeps the grabbed point under the cursor. Example: a press at
        /// (100, 10) on the top bar with the cursor at screen (600, 300) puts the window at (500,
        /// 290).
        /// </summary>
        private void ContinueDrag(object sender,MouseEventArgs e){ if(!dragging)return; Point p=((Control)sender).PointToScreen(e.Location); Location=new Point(p.X-dragOrigin.X,p.Y-dragOrigin.Y); }
        private void EndDrag(object sender,MouseEventArgs e){ dragging=false; }

        #region Language support

        private void SelectLanguage(string value)
        {
            // The new language is stored, saved and then applied to all bound texts and tooltips.
            language = value;
            SavePreference("Language", value);
            ApplyLanguage();
        }

        private void SavePreference(string key, string value)
        {
            // Rewrites the preference file preserving other keys.
            string preferences = Path.Combine(root, "launcher-user.ini");
            try
            {
                // Lines for other keys keep their order, each earlier line for this key is
                // dropped, and the new pair goes at the end. Example: "Language=pl" and
                // "Renderer=GL" with key Language and value en become "Renderer=GL" then
                // "Language=en". Write failures are only logged.
                List<string> lines = new List<string>();
                if (File.Exists(preferences))
                    foreach (string existing in File.ReadAllLines(preferences, Encoding.UTF8))
                        if (!existing.Trim().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) lines.Add(existing);
                lines.Add(key + "=" + value);
                File.WriteAllLines(preferences, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex) { LauncherLog.Write("Preference save failed: " + ex.Message); }
        }


        // Registers a control whose displayed text is translated.
        private void BindLanguage(Control control)
        {
            // Stores the text the control has now, then recurses into its children.
            originalTexts[control] = control.Text;
            control.TextChanged += delegate
            {
                // Writes made by ApplyLanguage and by this hook itself return here, so the
                // translated text is never taken as a new source.
                if (applyingLanguage) return;
                // Text set from outside becomes the new source, so a later language switch
                // translates it from scratch.
                originalTexts[control] = control.Text;
                applyingLanguage = true;
                // The flag keeps the hook from running again for the translated text it writes.
                try { control.Text = Translate(originalTexts[control]); }
                finally { applyingLanguage = false; }
            };
            foreach (Control child in control.Controls) BindLanguage(child);
        }

        private void ApplyLanguage()
        {
            // Each control is set from its stored source, never from its current text. This lets
            // en turn back into pl.
            applyingLanguage = true;
            try
            {
                foreach (KeyValuePair<Control, string> pair in originalTexts)
                    pair.Key.Text = Translate(pair.Value);
            }
            finally { applyingLanguage = false; }
            // Highlights the button of the active language.
            polishButton.Primary = language == "pl";
            englishButton.Primary = language == "en";
            polishButton.Invalidate();
            englishButton.Invalidate();
            // Tooltips are reset here because they aren't control Text.
            rendererHelp.SetToolTip(directXButton, Translate("DirectX — domyślny silnik dla Windows."));
            rendererHelp.SetToolTip(openGLButton, Translate("OpenGL — użyj przy problemach z DirectX."));
            rendererHelp.SetToolTip(wineButton, Translate("Silnik zgodności dla Linux/Wine."));
        }

        private string Translate(string text)
        {
            // Only en translates; pl and null come back unchanged.
            if (language != "en" || text == null) return text;
            // Each table pair is applied in order with a case-sensitive ordinal Replace, so
            // partial matches inside longer messages are translated too. Longer phrases come
            // first, so a full sentence is replaced before a shorter phrase it contains. Example:
            // "Pobieranie: data/a.bin" becomes "Downloading: data/a.bin".
            for (int i = 0; i < translations.GetLength(0); i++) text = text.Replace(translations[i, 0], translations[i, 1]);
            return text;
        }

        #endregion
    }
}
