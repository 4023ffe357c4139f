/*
 * Builds notices, feed replies, states and temporary state files for the tests, pumps messages for
 * forms, and launches the programs under stubs/. Its static fields run on first use. So before any
 * test touches Harness, standard error goes to a log file and BLACKOUT_RADAR_SITE names an address
 * with no server. Tray lines pile up in that one log across tests, which is why tests run one at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlackoutRadar.Tests
{
    // What the tests share: notices and replies, temporary state files, the stand-ins of stubs/
    // and a message pump for the forms that a test builds.
    static class Harness
    {
        /// <summary>
        /// Static initializers run in textual order, so Root is found before standard error is
        /// redirected.
        /// </summary>
        public static readonly string Root = FindRoot();
        // The shell stand-in prints its tray calls on standard error, which is sent to this file.
        static readonly string trayLog = CaptureStandardError();

        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int dup2(int from, int to);

        static string FindRoot()
        {
            // Climbs from the test binary's folder until one holds a stubs directory. TrimEnd is
            // what lets GetDirectoryName step up from a path that ends in a slash.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        static string CaptureStandardError()
        {
            string path = Path.GetTempFileName();
            // dup2 puts the file on descriptor 2, so native writes in this process and in children
            // that inherit standard error land there. The mode is unused because GetTempFileName
            // already created the file.
            dup2(open(path, 0x401 /* O_WRONLY | O_APPEND */, 0), 2);
            // Forms the tests build reach no server unless a test points them at one.
            Environment.SetEnvironmentVariable("BLACKOUT_RADAR_SITE", "http://127.0.0.1:1");
            return path;
        }

        public static string[] TrayLines()
        {
            return File.ReadAllLines(trayLog);
        }

        public static Notice Notice(long id, bool read = false, string title = null)
        {
            return new Notice { notification_id = id, source = "os", level = 1, created_at = "2026-12-13T10:00:00-03:00",
                title = title ?? "Alerta " + id, body = "Corpo " + id, Read = read };
        }

        public static Feed Feed(long cursor, long head, bool bootstrap, params Notice[] items)
        {
            // has_more is derived as cursor < head, so Feed(4, 5, ...) has more to fetch and
            // Feed(3, 3, ...) has none. The version is always 1.
            return new Feed { version = 1, cursor = cursor, head = head, bootstrap = bootstrap, has_more = cursor < head, items = items.ToList() };
        }

        public static ClientState State(bool startMinimized, params Notice[] notices)
        {
            // The result is an initialized state whose cursor is the highest notice id, or 0 with
            // no notices. For example, State(true, Notice(9), Notice(10)) has cursor 10.
            return new ClientState { Initialized = true, Cursor = notices.Length == 0 ? 0 : notices.Max(n => n.notification_id),
                StartMinimized = startMinimized, Notices = notices.ToList() };
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "radar-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Builds the form as Program does, on a state file written from state (none when null),
        // and shows it as Application.Run does.
        public static RadarForm Open(ClientState state, out string path)
        {
            path = Path.Combine(TempFolder(), "client.json");
            // With a null state no file is written, so the form starts from Load's default state.
            if (state != null) StateFile.Save(path, state);
            RadarForm form = new RadarForm(path, null);
            form.Show();
            return form;
        }

        public static bool Pump(Func<bool> done, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // DoEvents lets timers and window messages run. done is checked again on return so
            // that a time-out gives false, and Pump(() => false, n) simply runs the loop for n
            // seconds.
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
            return done();
        }

        public static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                // Searches depth first in Controls order; the first control of type T whose Text
                // starts with text wins, and a null text matches any control.
                if (child is T && (text == null || child.Text.StartsWith(text))) return (T)child;
                T found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }

        public static void TrayClick(long hwnd, string how)
        {
            Run(Path.Combine(Root, "stubs", "tray-click"), "0x" + hwnd.ToString("x") + " " + how).WaitForExit();
        }

        public static Process Run(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts stubs/alerts-server.py on a free loopback port and waits until it answers.
        public static Process StartAlerts(string notices, out string site)
        {
            int port = FreePort();
            site = "http://127.0.0.1:" + port;
            Process server = Run("python3", "\"" + Path.Combine(Root, "stubs", "alerts-server.py") + "\" " + port + " \"" + notices + "\"");
            // Tries to connect up to 100 times, 100 ms apart (about ten seconds). It returns the
            // process whether or not the server ever answered.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return server;
        }

        public static void WriteNotices(string file, params Notice[] notices)
        {
            File.WriteAllText(file, StateFile.Json.Serialize(notices));
        }
    }
}
