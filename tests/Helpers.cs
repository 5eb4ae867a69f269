using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaTor.Tests
{
    /// <summary>Client roots, the update server from stubs/, and driving the form on its own UI thread.</summary>
    static class Helpers
    {
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string[] Clients = { "otclient_dx_x64.exe", "otclient_gl_x64.exe", "otclient_gl_x64_wine.exe" };

        /// <summary>A fresh client root holding the stand-in clients, the given launcher.ini and Polish chosen in launcher-user.ini.</summary>
        public static string Root(string ini)
        {
            string root = Path.Combine(Path.GetTempPath(), "cyvator-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            foreach (string name in Clients) File.Copy(Path.Combine(Output, "GameClient.exe"), Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, "launcher.ini"), ini);
            File.WriteAllText(Path.Combine(root, "launcher-user.ini"), "Language=pl");
            return root;
        }

        /// <summary>Copies the shipped tavern scene (scene.json and its images) into the folder and returns it.</summary>
        public static string CopyScene(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Output, "data", "images", "launcher-tavern"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts stubs/update_server.py on the folder and waits until it answers.</summary>
        public static Process UpdateServer(string folder, int port)
        {
            string script = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", "stubs", "update_server.py"));
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + folder + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            return server;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Invoke(object owner, string name, params object[] arguments)
        {
            MethodInfo method = null;
            for (Type type = owner.GetType(); method == null; type = type.BaseType) method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            method.Invoke(owner, arguments);
        }

        public static void Click(Control control) { Invoke(control, "OnClick", EventArgs.Empty); }

        /// <summary>Pumps the UI thread's messages until the condition holds; fails after the time-out.</summary>
        public static void Until(Func<bool> condition, int milliseconds = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "condition not met in time");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs a test that creates controls on the one UI thread that all such tests share: Mono
        /// posts the BackgroundWorker's events to the thread that created the first control.
        /// </summary>
        public static void OnUiThread(Action test)
        {
            Exception failure = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                UiQueue.Add(() => { try { test(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
                done.WaitOne();
            }
            if (failure != null) throw new Exception("UI test failed", failure);
        }

        static readonly BlockingCollection<Action> UiQueue = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> queue = new BlockingCollection<Action>();
            Thread thread = new Thread(() => { foreach (Action action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }
    }
}
