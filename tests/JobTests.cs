/*
 * Drives RadarForm end to end the way the program builds it: a form over a temporary state file,
 * its tray calls read back from the log Harness keeps, and a Python alerts server on loopback
 * where a server is needed. Tests pump messages instead of calling Application.Run, then check
 * controls, the saved file, the tray log and the registry. Because the log keeps every earlier
 * test's lines, assertions count lines before and after an action or look for titles used by one
 * test alone. Each test ends with ExitRadar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static BlackoutRadar.Tests.Harness;

namespace BlackoutRadar.Tests
{
    // One test a job of shared/jobs.md, through RadarForm as Program builds it, with the shell
    // stand-in on LD_LIBRARY_PATH and the alerts stand-in where a job needs a server.
    public class JobTests
    {
        /// <summary>
        /// This is the line logged when this form adds its icon, with its handle in hex.
        /// </summary>
        static string AddLine(RadarForm form)
        {
            return "tray: add hwnd=0x" + form.Handle.ToString("x") + " callback=0x8001 tip=Blackout Radar";
        }

        [Fact]
        public void StartAddsTheTrayIconAndStaysHiddenWhileStartMinimized()
        {
            string path;
            // Without a state file the form starts from defaults and stays hidden, while a saved
            // StartMinimized of false shows the window.
            RadarForm hidden = Open(null, out path);
            RadarForm shown = Open(State(false), out path);
            Assert.True(hidden.TrayAdded);
            Assert.Contains(AddLine(hidden), TrayLines());
            Assert.False(hidden.Visible);
            Assert.True(shown.Visible);
            hidden.ExitRadar();
            shown.ExitRadar();
        }

        [Fact]
        public void SyncStoresTheServersNoticesAndLaterOnesUnread()
        {
            string notices = Path.Combine(TempFolder(), "notices.json"), site, path;
            WriteNotices(notices, Notice(1), Notice(2));
            Process server = StartAlerts(notices, out site);
            // The site is set before Open, so the form's first sync goes to this server.
            Environment.SetEnvironmentVariable("BLACKOUT_RADAR_SITE", site);
            RadarForm form = Open(null, out path);
            try
            {
                // The status label shows this text after a successful fetch. The first sync, made
                // into an uninitialized state, stores notices 1 and 2 read.
                Assert.True(Pump(() => Find<Label>(form, "Conectado à VPS · última consulta: ") != null, 10));
                ClientState state = StateFile.Load(path);
                Assert.Equal(new long[] { 1, 2 }, state.Notices.Select(n => n.notification_id));
                Assert.All(state.Notices, n => Assert.True(n.Read));
                WriteNotices(notices, Notice(1), Notice(2), Notice(3));
                // The list is newest first and column 3 holds the status, so row 0 reads Pendente
                // only after notice 3 arrives unread on a later sync.
                Assert.True(Pump(() => Find<ListView>(form, null).Items[0].SubItems[3].Text == "Pendente", 15));
                state = StateFile.Load(path);
                Assert.Equal(3, state.Cursor);
                Assert.False(state.Notices.Single(n => n.notification_id == 3).Read);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BLACKOUT_RADAR_SITE", "http://127.0.0.1:1");
                form.ExitRadar();
                server.Kill();
            }
        }

        [Fact]
        public void AnUnreadNoticeGivesOneBalloonARunAndNoneWhileNotificationsAreOff()
        {
            string path;
            // Distinct titles let the shared log be searched for each form on its own.
            RadarForm on = Open(State(true, Notice(1, false, "Balão ligado")), out path);
            ClientState disabled = State(true, Notice(1, false, "Balão desligado"));
            disabled.Enabled = false;
            RadarForm off = Open(disabled, out path);
            // The notice stays unread, so it sounds again after 60 s, still without a new balloon.
            Pump(() => false, 65);
            // Exactly one balloon appears over 65 seconds, even though the notice sounds at start
            // and again after a minute.
            Assert.Single(TrayLines(), line => line == "tray: balloon title=Balão ligado text=Corpo 1");
            Assert.DoesNotContain(TrayLines(), line => line.Contains("Balão desligado"));
            on.ExitRadar();
            off.ExitRadar();
        }

        [Fact]
        public void TheListShowsNewestFirstAndTheSelectedRowsDetails()
        {
            string path;
            RadarForm form = Open(State(false, Notice(1, true, "Antigo"), Notice(2)), out path);
            ListView list = Find<ListView>(form, null);
            // Each row's text is the notice id, and rows run newest first.
            Assert.Equal(new[] { "2", "1" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
            Assert.Equal(new[] { "Pendente", "Lida" }, list.Items.Cast<ListViewItem>().Select(item => item.SubItems[3].Text));
            list.Items[1].Selected = true;
            // Selecting a row fills the text box with the title, then the body, each on its own
            // line.
            Assert.StartsWith("Antigo" + Environment.NewLine + "Corpo 1" + Environment.NewLine, Find<TextBox>(form, null).Text);
            form.ExitRadar();
        }

        [Fact]
        public void MarkReadMarksTheSelectedNoticesOrAllAndSavesThem()
        {
            string path;
            RadarForm form = Open(State(false, Notice(1), Notice(2), Notice(3)), out path);
            // Rows are newest first, so row 1 is notice 2. The saved list, in id order, then reads
            // false, true, false.
            Find<ListView>(form, null).Items[1].Selected = true;
            Find<Button>(form, "Marcar selecionadas como lidas").PerformClick();
            Assert.Equal(new[] { false, true, false }, StateFile.Load(path).Notices.Select(n => n.Read));
            // Each click saves at once, which the Load that follows depends on.
            Find<Button>(form, "Marcar todas como lidas").PerformClick();
            Assert.All(StateFile.Load(path).Notices, n => Assert.True(n.Read));
            Assert.All(Find<ListView>(form, null).Items.Cast<ListViewItem>(), item => Assert.Equal("Lida", item.SubItems[3].Text));
            form.ExitRadar();
        }

        [Fact]
        public void PreferencesAreSavedAndStartWithWindowsWritesTheRunValue()
        {
            // The test run has its own HOME, which holds Mono's registry.
            string path;
            RadarForm form = Open(State(false), out path);
            Find<CheckBox>(form, "Notificações e sons").Checked = false;
            Find<CheckBox>(form, "Iniciar minimizado").Checked = true;
            ClientState saved = StateFile.Load(path);
            Assert.False(saved.Enabled);
            Assert.True(saved.StartMinimized);
            CheckBox startup = Find<CheckBox>(form, "Iniciar com Windows");
            // Checking writes the quoted executable path under the Run key as BlackoutRadar, and
            // unchecking deletes that value.
            startup.Checked = true;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue("BlackoutRadar"));
            startup.Checked = false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(key.GetValue("BlackoutRadar"));
            form.ExitRadar();
        }

        [Fact]
        public void ALeftClickOnTheTrayOpensTheWindowAndTaskbarCreatedAddsTheIconAgain()
        {
            string path;
            RadarForm form = Open(null, out path);
            TrayClick(form.Handle.ToInt64(), "left");
            Assert.True(Pump(() => form.Visible, 10));
            // Adds made so far are counted, since the log also holds adds from Open and from other
            // tests.
            int adds = TrayLines().Count(line => line == AddLine(form));
            // After taskbar-created, the form is expected to add its icon exactly once more.
            TrayClick(form.Handle.ToInt64(), "taskbar-created");
            Assert.True(Pump(() => TrayLines().Count(line => line == AddLine(form)) == adds + 1, 10));
            form.ExitRadar();
        }

        [Fact]
        public void ClosingHidesTheWindowAndExitRemovesTheIcon()
        {
            string path;
            RadarForm form = Open(State(false), out path);
            // Close leaves the form alive but hidden. Only ExitRadar disposes it and logs one more
            // delete.
            form.Close();
            Pump(() => false, 1);
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            int deletes = TrayLines().Count(line => line == "tray: delete");
            form.ExitRadar();
            Assert.True(form.IsDisposed);
            Assert.Equal(deletes + 1, TrayLines().Count(line => line == "tray: delete"));
        }

        [Fact]
        public void SmokeTestWritesConnectedAndTrayAdded()
        {
            string output = Path.Combine(TempFolder(), "out.json"), site;
            Process server = StartAlerts(Path.Combine(Root, "stubs", "notices.json"), out site);
            // Runs the built program under mono with standard error piped back here instead of
            // into the shared log.
            var start = new ProcessStartInfo("mono", "\"" + typeof(RadarForm).Assembly.Location + "\" --smoke-test \"" + output + "\"")
                { UseShellExecute = false, RedirectStandardError = true };
            start.EnvironmentVariables["BLACKOUT_RADAR_SITE"] = site;
            Process program = Process.Start(start);
            try
            {
                // Under Mono the timers tick only once the window has opened: a tray click opens it.
                string line;
                // Skips lines until the tray add. Split(' ')[2] is the hwnd=0x field, and
                // Substring(7) leaves the hex handle.
                while ((line = program.StandardError.ReadLine()) != null && !line.StartsWith("tray: add hwnd=")) { }
                TrayClick(Convert.ToInt64(line.Split(' ')[2].Substring(7), 16), "left");
                // The smoke run is expected to write its result and exit on its own within 40
                // seconds.
                Assert.True(program.WaitForExit(40000));
                Assert.Equal("{\"Connected\":true,\"TrayAdded\":true}", File.ReadAllText(output));
            }
            finally
            {
                if (!program.HasExited) program.Kill();
                server.Kill();
            }
        }
    }
}
