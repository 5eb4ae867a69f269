/*
 * Drives the launcher end to end. Some tests run the built executable under mono with command-line
 * switches and check its exit code and output files. The rest build a LauncherForm on the shared
 * UI thread from Helpers and click its buttons by reflection. Each test gets its own temporary
 * root from Helpers.Root, holding GameClient.exe copied under the three client names, the test's
 * launcher.ini and Polish as the saved language, so expected texts are Polish unless a test
 * switches language. Update tests start the Python update server on a free loopback port and kill
 * it when done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace CyvaTor.Tests
{
    /// <summary>One test a job, each through Program or LauncherForm as a user starts them.</summary>
    public class JobTests
    {
        /// <summary>
        /// Shared ini that turns off the automatic check and points the server status at a port
        /// that was free when the class loaded, so tests using it reach neither an update server
        /// nor a game server.
        /// </summary>
        static readonly string Offline = "AutoCheck=false\nServerPort=" + Helpers.FreePort() + "\n";

        static int RunLauncher(string root, string arguments)
        {
            // Overwrites the copy from an earlier call, since the self-test runs twice on one
            // root; the launcher then runs with the root as its working directory.
            File.Copy(Path.Combine(Helpers.Output, "CyvaTor.exe"), Path.Combine(root, "CyvaTor.exe"), true);
            using (Process process = Process.Start(new ProcessStartInfo("mono", "CyvaTor.exe " + arguments) { WorkingDirectory = root, UseShellExecute = false }))
            {
                // Fails the test if the process is still running after a minute, rather than
                // hanging the run.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        /// <summary>Shows a launcher form for the root on its own UI thread, runs the body and disposes the form.</summary>
        static void WithForm(string root, Action<LauncherForm> body)
        {
            // Forms must be created on the shared UI thread; DoEvents after Show lets the form
            // handle its first messages before the body asserts, and the using block disposes the
            // form when the body returns or throws.
            Helpers.OnUiThread(() =>
            {
                using (LauncherForm form = new LauncherForm(root)) { form.Show(); Application.DoEvents(); body(form); }
            });
        }

        /// <summary>
        /// Private controls are read by field name, so renaming a field in LauncherForm breaks
        /// these tests at run time, not at compile time.
        /// </summary>
        static string Status(LauncherForm form) { return Helpers.Field<Label>(form, "statusText").Text; }
        static NorvitecButton Button(LauncherForm form, string name) { return Helpers.Field<NorvitecButton>(form, name); }

        [Fact]
        public void SelfTestWritesOkOrErrorAndExitCode()
        {
            string root = Helpers.Root(Offline);
            // With all three clients present the self-test exits 0 and its log starts with OK;
            // deleting one client turns that into exit code 1 and a log starting with ERROR.
            Assert.Equal(0, RunLauncher(root, "--self-test"));
            Assert.StartsWith("OK", File.ReadAllText(Path.Combine(root, "launcher-self-test.log")));
            File.Delete(Path.Combine(root, "otclient_gl_x64_wine.exe"));
            Assert.Equal(1, RunLauncher(root, "--self-test"));
            Assert.StartsWith("ERROR", File.ReadAllText(Path.Combine(root, "launcher-self-test.log")));
        }

        [Fact]
        public void RenderPreviewWritesTheWindowImage()
        {
            string root = Helpers.Root(Offline);
            // The saved image must have the same 1240 by 800 size that the form's client area has
            // in the next test.
            Assert.Equal(0, RunLauncher(root, "--render-preview 1500"));
            using (Image image = Image.FromFile(Path.Combine(root, "launcher-preview.png"))) Assert.Equal(new Size(1240, 800), image.Size);
        }

        [Fact]
        public void NormalStartOpensTheBorderlessWindow()
        {
            WithForm(Helpers.Root(Offline), form =>
            {
                Assert.True(form.Visible);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(new Size(1240, 800), form.ClientSize);
                // With AutoCheck=false the form stays at its first Polish ready text.
                Assert.Equal("Gotowy do sprawdzenia plików.", Status(form));
            });
        }

        [Fact]
        public void EmptyManifestUrlReportsLocalMode()
        {
            // The ini sets no ManifestUrl, so the launcher reports local mode and enables Play
            // without contacting a server; Until pumps messages while the status changes.
            WithForm(Helpers.Root("ServerPort=" + Helpers.FreePort()), form =>
            {
                Helpers.Until(() => Status(form) == "Tryb lokalny — klient jest gotowy.");
                Helpers.Until(() => Button(form, "playButton").Enabled);
            });
        }

        static string ServedFolder()
        {
            // Appending -served to a fresh root names a new sibling path, which CreateDirectory
            // below creates, so the served folder holds no copied clients.
            string folder = Helpers.Root("") + "-served";
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, "data", "news.txt"), "Nowy sezon");
            // The version that the automatic update test expects in versionText and
            // .norvitec-version matches this fixed write time.
            File.SetLastWriteTime(Path.Combine(folder, "data", "news.txt"), new DateTime(2026, 12, 1, 12, 0, 0));
            return folder;
        }

        static string UpdateIni(int port, bool autoCheck)
        {
            // Concatenating the bool writes True or False; the game status check gets its own free
            // port, so it never points at the update server.
            return "ManifestUrl=http://127.0.0.1:" + port + "/manifest.txt\nAutoCheck=" + autoCheck + "\nServerPort=" + Helpers.FreePort() + "\n";
        }

        [Fact]
        public void AutomaticUpdateInstallsServedFilesAndShowsTheirVersion()
        {
            int port = Helpers.FreePort();
            string root = Helpers.Root(UpdateIni(port, true));
            // The server is killed in finally, so a failed assertion does not leave the Python
            // process holding the port; the file checks below run after the form is disposed.
            using (Process server = Helpers.UpdateServer(ServedFolder(), port))
                try
                {
                    WithForm(root, form =>
                    {
                        // Exactly one download is expected, because news.txt is absent from the
                        // fresh root.
                        Helpers.Until(() => Status(form) == "Aktualizacja zakończona. Pobrano plików: 1");
                        Helpers.Until(() => Helpers.Field<Label>(form, "versionText").Text == "Wersja: 01.12.2026");
                        Assert.True(Button(form, "playButton").Enabled);
                    });
                }
                finally { server.Kill(); }
            Assert.Equal("Nowy sezon", File.ReadAllText(Path.Combine(root, "data", "news.txt")));
            Assert.Equal("2026.12.01", File.ReadAllText(Path.Combine(root, ".norvitec-version")));
        }

        [Fact]
        public void RepairRestoresFilesAndAFailedManualCheckShowsAMessage()
        {
            int port = Helpers.FreePort();
            // AutoCheck is False here, so nothing downloads until Repair is clicked.
            string root = Helpers.Root(UpdateIni(port, false));
            Process server = Helpers.UpdateServer(ServedFolder(), port);
            try
            {
                WithForm(root, form =>
                {
                    Helpers.Click(Button(form, "repairButton"));
                    // Waiting for the button to be enabled again, as well as for the file, makes
                    // sure the first repair job has ended before the server is stopped.
                    Helpers.Until(() => File.Exists(Path.Combine(root, "data", "news.txt")) && Button(form, "repairButton").Enabled);
                    // WaitForExit makes sure the port is closed before the second repair, so that
                    // check fails.
                    server.Kill(); server.WaitForExit();
                    string caption = null;
                    // The failure message box is modal; this timer runs on the UI thread, records
                    // the caption of the first open form other than the launcher, closes that form
                    // and stops, so the test does not wait for a user.
                    Timer closer = new Timer { Interval = 100 };
                    closer.Tick += delegate { foreach (Form open in Application.OpenForms) if (open != form) { caption = open.Text; open.Close(); closer.Stop(); return; } };
                    closer.Start();
                    Helpers.Click(Button(form, "repairButton"));
                    Helpers.Until(() => caption != null);
                    Assert.Equal("Nie udało się sprawdzić aktualizacji", caption);
                });
            }
            finally { if (!server.HasExited) server.Kill(); }
        }

        [Fact]
        public void ServerStatusShowsOnlineThenOffline()
        {
            // Port 0 lets the OS pick a free port; connections to it succeed while the listener
            // runs, and after Stop the same root must report OFFLINE.
            TcpListener game = new TcpListener(IPAddress.Loopback, 0);
            game.Start();
            string root = Helpers.Root("AutoCheck=false\nServerPort=" + ((IPEndPoint)game.LocalEndpoint).Port + "\n");
            WithForm(root, form => Helpers.Until(() => Helpers.Field<Label>(form, "serverState").Text == "ONLINE"));
            game.Stop();
            WithForm(root, form => Helpers.Until(() => Helpers.Field<Label>(form, "serverState").Text == "OFFLINE"));
        }

        [Fact]
        public void RendererChoiceIsSavedAndRestored()
        {
            string root = Helpers.Root(Offline);
            WithForm(root, form =>
            {
                // DirectX is the primary choice while launcher-user.ini names no renderer.
                Assert.True(Button(form, "directXButton").Primary);
                Helpers.Click(Button(form, "openGLButton"));
                Assert.Equal("Wybrano OpenGL — tryb zgodności.", Status(form));
                Assert.Equal("OpenGL — użyj przy problemach z DirectX.", Helpers.Field<ToolTip>(form, "rendererHelp").GetToolTip(Button(form, "openGLButton")));
            });
            // The choice reaches launcher-user.ini as Renderer=GL, and the second form restores it
            // as the primary button.
            Assert.Contains("Renderer=GL", File.ReadAllLines(Path.Combine(root, "launcher-user.ini")));
            WithForm(root, form => Assert.True(Button(form, "openGLButton").Primary && !Button(form, "directXButton").Primary));
        }

        [Fact]
        public void LanguageSwitchesAllTextsAndIsRestored()
        {
            string root = Helpers.Root(Offline);
            WithForm(root, form =>
            {
                // Switching to English changes button texts, the status and the tooltips at once,
                // without reopening the form.
                Helpers.Click(Button(form, "englishButton"));
                Assert.Equal("PLAY", Button(form, "playButton").Text);
                Assert.Equal("Ready to check files.", Status(form));
                Assert.Equal("Compatibility engine for Linux/Wine.", Helpers.Field<ToolTip>(form, "rendererHelp").GetToolTip(Button(form, "wineButton")));
            });
            WithForm(root, form =>
            {
                // The second form starts in English, read back from launcher-user.ini; the website
                // button is off because Offline sets no WebsiteUrl.
                Assert.Equal("CHECK FILES", Button(form, "repairButton").Text);
                Assert.False(Button(form, "websiteButton").Enabled);
                string[] names = { "playButton", "repairButton", "websiteButton" };
                List<string> repainted = new List<string>();
                // Recording Invalidated events means the assertion below needs every button, the
                // disabled website button included, to repaint on the switch; the names are listed
                // already sorted, to match OrderBy.
                foreach (string name in names)
                    Button(form, name).Invalidated += (sender, e) => repainted.Add(name);
                Helpers.Click(Button(form, "polishButton"));
                Assert.Equal("SPRAWDŹ PLIKI", Button(form, "repairButton").Text);
                Assert.Equal(names, repainted.Distinct().OrderBy(name => name));
            });
            Assert.Contains("Language=pl", File.ReadAllLines(Path.Combine(root, "launcher-user.ini")));
        }

        [Fact]
        public void PlayStartsTheChosenClientInTheRootAndCloses()
        {
            string root = Helpers.Root(Offline);
            WithForm(root, form =>
            {
                // Choosing Wine and then Play starts the Wine client and closes the launcher
                // within the click.
                Helpers.Click(Button(form, "wineButton"));
                Helpers.Click(Button(form, "playButton"));
                Assert.True(form.IsDisposed);
            });
            string log = Path.Combine(root, "client-starts.log");
            // The client runs in its own process after the form has closed, so the test waits
            // until the single line it writes with AppendAllText, ending in a newline, is
            // complete.
            Helpers.Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
            // With no arguments the middle field is empty, which gives the two spaces; the last
            // field shows that the client started with the root as its working directory.
            Assert.Equal("otclient_gl_x64_wine.exe |  | " + root, File.ReadAllText(log).Trim());
        }

        [Fact]
        public void LinkButtonsAreDisabledWhenTheirUrlIsBlank()
        {
            // Only the website link is set and the Discord link is left blank, so only the Discord
            // button is disabled.
            WithForm(Helpers.Root(Offline + "WebsiteUrl=http://example.invalid/site\n"), form =>
            {
                Assert.False(Button(form, "discordButton").Enabled);
                Assert.True(Button(form, "websiteButton").Enabled);
            });
        }

        [Fact]
        public void TavernSceneLoadsAndAnInvalidSceneIsLoggedWhileTheLauncherRuns()
        {
            // The scene is copied to data/images/launcher-tavern under the root, where the form
            // loads it; the tavern's field named scene holds the loaded scene.
            string root = Helpers.Root(Offline), scene = Helpers.CopyScene(Path.Combine(root, "data", "images", "launcher-tavern"));
            WithForm(root, form => Assert.NotNull(Helpers.Field<object>(Helpers.Field<TavernScene>(form, "tavern"), "scene")));
            // A scene.json that holds only a size is rejected: the form keeps no scene, stays
            // usable and writes the failure to launcher.log in the root.
            File.WriteAllText(Path.Combine(scene, "scene.json"), "{\"width\": 640, \"height\": 480}");
            WithForm(root, form =>
            {
                Assert.Null(Helpers.Field<object>(Helpers.Field<TavernScene>(form, "tavern"), "scene"));
                Assert.True(Button(form, "playButton").Enabled);
            });
            Assert.Contains("Tavern scene load failed", File.ReadAllText(Path.Combine(root, "launcher.log")));
        }

        [Fact]
        public void WindowDragsByTheTitleAreaAndCloses()
        {
            WithForm(Helpers.Root(Offline), form =>
            {
                Control topBar = form.Controls[0];
                Point start = form.Location;
                // Pressing at (100, 10) and moving to (150, 30) must move the form by the same
                // (50, 20); the arguments are button, clicks, x, y and wheel delta.
                Helpers.Invoke(topBar, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 10, 0));
                Helpers.Invoke(topBar, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 150, 30, 0));
                Assert.Equal(new Point(start.X + 50, start.Y + 20), form.Location);
                // The top bar's fifth child is clicked here, and the form must be disposed right
                // after.
                Helpers.Click(topBar.Controls[4]);
                Assert.True(form.IsDisposed);
            });
        }

        /// <summary>
        /// Each row gives an ini line and the Polish status it must produce, for a missing DirectX
        /// executable and for a port outside 1 to 65535; in both cases Play stays disabled.
        /// </summary>
        [Theory]
        [InlineData("DirectXExecutable=missing.exe", "Błąd konfiguracji: Nie znaleziono klienta DirectX.")]
        [InlineData("ServerPort=0", "Błąd konfiguracji: ServerPort musi mieścić się w zakresie 1-65535.")]
        public void ConfigurationErrorsShowInTheStatus(string line, string status)
        {
            WithForm(Helpers.Root(line), form =>
            {
                Assert.Equal(status, Status(form));
                Assert.False(Button(form, "playButton").Enabled);
            });
        }

        [Fact]
        public void UnreadableConfigurationDisablesTheButtonsThatReadIt()
        {
            string root = Helpers.Root(Offline);
            // Another program holds launcher.ini open, so Load throws and no config exists.
            using (new FileStream(Path.Combine(root, "launcher.ini"), FileMode.Open, FileAccess.Read, FileShare.None))
                WithForm(root, form =>
                {
                    // Both link buttons stay disabled, since their URLs come from the
                    // configuration that failed to load.
                    Assert.StartsWith("Błąd konfiguracji: ", Status(form));
                    Assert.False(Button(form, "discordButton").Enabled);
                    Assert.False(Button(form, "websiteButton").Enabled);
                });
        }
    }
}
