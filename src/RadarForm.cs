/*
 * A tray-resident alert viewer. One background thread pulls feeds through Transport and merges
 * them into ClientModel. A second thread plays the sounds that ClientModel.Due reports and shows a
 * tray balloon the first time each notice plays. Both threads share the model under one lock,
 * persist it with StateFile, and post UI changes through BeginInvoke. The stopped event ends both
 * loops and is set on exit or close. A user close hides the window to the tray, and a timer polls
 * an optional event handle so another caller can bring the window forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BlackoutRadar
{
    public sealed class RadarForm : Form
    {
        /// <summary>
        /// Returns the system-wide id of the "TaskbarCreated" message, which the shell broadcasts
        /// when the taskbar is recreated; WndProc compares against it to re-add the tray icon.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string message);
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Standard Win32 mouse and notify-icon event ids, compared against the LParam of tray
        /// callback messages.
        /// </summary>
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;
        private const int NIN_BALLOONUSERCLICK = 0x0405;

        private readonly uint taskbarCreated;
        /// <summary>
        /// Guards model and its State; every access from FetchLoop and PlayLoop takes it, since
        /// those run off the UI thread.
        /// </summary>
        private readonly object gate;
        private readonly ClientModel model;
        private readonly string statePath;
        /// <summary>
        /// Once set, both loops exit and UI() drops further posts; WaitOne with a timeout also
        /// serves as a sleep that a stop interrupts at once.
        /// </summary>
        private readonly ManualResetEvent stopped;
        /// <summary>
        /// Monotonic seconds since construction, fed to model.Due and model.Played so repeat timing
        /// does not follow wall-clock changes.
        /// </summary>
        private readonly Stopwatch clock;
        /// <summary>
        /// Ids already shown as a balloon in this run, so each notice is announced at most once
        /// while its sound may repeat; only PlayLoop touches it.
        /// </summary>
        private readonly HashSet<long> announced;
        private readonly Label status;
        private readonly CheckBox enabled;
        private readonly CheckBox startup;
        private readonly CheckBox minimized;
        private readonly ListView list;
        private readonly TextBox details;
        private readonly ContextMenuStrip menu;
        private readonly EventWaitHandle showEvent;
        private Tray tray;
        private SoundPlayer player;
        private bool exiting;
        /// <summary>
        /// True while RefreshRows clears and refills the list, so the SelectedIndexChanged events
        /// fired meanwhile leave the details box alone.
        /// </summary>
        private bool rebuilding;
        /// <summary>
        /// Lets ShowRadar get past the start-minimized filter in SetVisibleCore.
        /// </summary>
        private bool forceVisible;
        /// <summary>
        /// Re-entrancy guard: when ChangeStartup reverts the checkbox after a failure, the
        /// resulting CheckedChanged must not write the registry again.
        /// </summary>
        private bool updatingStartup;

        public bool Connected { get; private set; }
        public bool TrayAdded { get { return tray != null && tray.Added; } }

        public RadarForm(string path, EventWaitHandle show)
        {
            taskbarCreated = RegisterWindowMessage("TaskbarCreated");
            gate = new object();
            stopped = new ManualResetEvent(false);
            clock = Stopwatch.StartNew();
            announced = new HashSet<long>();
            statePath = path;
            showEvent = show;
            model = new ClientModel(StateFile.Load(path));
            status = new Label { AutoSize = true, Text = "Conectando à VPS…" };
            enabled = new CheckBox { AutoSize = true, Text = "Notificações e sons" };
            startup = new CheckBox { AutoSize = true, Text = "Iniciar com Windows" };
            minimized = new CheckBox { AutoSize = true, Text = "Iniciar minimizado" };
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
            details = new TextBox { Dock = DockStyle.Bottom, Height = 100, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            menu = new ContextMenuStrip();

            Text = "Blackout Radar";
            Size = new Size(820, 520);
            MinimumSize = new Size(660, 420);
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            // The icon comes from the embedded "radar.ico" resource and is cloned so the form
            // keeps a copy after the stream-backed icon is disposed.
            using (Stream iconStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("radar.ico"))
            using (Icon icon = new Icon(iconStream))
                Icon = (Icon)icon.Clone();

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 116, Padding = new Padding(10), AutoScroll = true };
            Label title = new Label { Text = "Blackout Radar", Font = new Font(Font, FontStyle.Bold), AutoSize = true };
            top.Controls.Add(title); top.SetFlowBreak(title, true);
            top.Controls.Add(status); top.SetFlowBreak(status, true);
            // Initial checkbox values are set before the CheckedChanged handlers are attached, so
            // loading them triggers no Save or registry write.
            enabled.Checked = model.State.Enabled;
            minimized.Checked = model.State.StartMinimized;
            startup.Checked = StartupEnabled();
            top.Controls.Add(enabled);
            top.Controls.Add(startup);
            top.Controls.Add(minimized);
            top.SetFlowBreak(minimized, true);
            Button read = new Button { Text = "Marcar selecionadas como lidas", AutoSize = true };
            Button readAll = new Button { Text = "Marcar todas como lidas", AutoSize = true };
            Button panel = new Button { Text = "Abrir painel", AutoSize = true };
            read.Click += delegate { MarkRead(false); };
            readAll.Click += delegate { MarkRead(true); };
            panel.Click += delegate { Process.Start(new ProcessStartInfo("https://radar.example") { UseShellExecute = true }); };
            top.Controls.Add(read); top.Controls.Add(readAll); top.Controls.Add(panel);

            list.Columns.Add("ID", 65);
            list.Columns.Add("Recebida / emitida", 145);
            list.Columns.Add("Alerta", 420);
            list.Columns.Add("Leitura", 85);
            list.SelectedIndexChanged += delegate { ShowDetails(); };
            // The fill list is added before the bottom and top controls so docking gives details
            // and top their edges and the list the remaining space.
            Controls.Add(list);
            Controls.Add(details);
            Controls.Add(top);

            enabled.CheckedChanged += delegate
            {
                // Saved under the lock because the fetch thread also saves the same state.
                lock (gate) { model.State.Enabled = enabled.Checked; Save(); }
                // Turning notifications off interrupts any sound now playing; PlayLoop also
                // rechecks Enabled before each play.
                if (!enabled.Checked) StopSound();
                RefreshRows();
            };
            minimized.CheckedChanged += delegate { lock (gate) { model.State.StartMinimized = minimized.Checked; Save(); } };
            startup.CheckedChanged += delegate { ChangeStartup(); };

            menu.Items.Add("Abrir Blackout Radar", null, delegate { ShowRadar(); });
            menu.Items.Add("Marcar todas como lidas", null, delegate { MarkRead(true); });
            // The menu items mirror the checkboxes: a click sets the checkbox, which runs the same
            // handlers, and Opening re-syncs them because the checkboxes can change elsewhere.
            ToolStripMenuItem enableMenu = new ToolStripMenuItem("Notificações e sons") { CheckOnClick = true, Checked = enabled.Checked };
            ToolStripMenuItem startupMenu = new ToolStripMenuItem("Iniciar com Windows") { CheckOnClick = true, Checked = startup.Checked };
            ToolStripMenuItem minimizedMenu = new ToolStripMenuItem("Iniciar minimizado") { CheckOnClick = true, Checked = minimized.Checked };
            enableMenu.Click += delegate { enabled.Checked = enableMenu.Checked; };
            startupMenu.Click += delegate { startup.Checked = startupMenu.Checked; };
            minimizedMenu.Click += delegate { minimized.Checked = minimizedMenu.Checked; };
            menu.Items.Add(enableMenu);
            menu.Items.Add(startupMenu);
            menu.Items.Add(minimizedMenu);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Sair", null, delegate { ExitRadar(); });
            menu.Opening += delegate { enableMenu.Checked = enabled.Checked; startupMenu.Checked = startup.Checked; minimizedMenu.Checked = minimized.Checked; };

            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                // Only a user close while not exiting is turned into a hide; other close reasons
                // proceed.
                if (!exiting && args.CloseReason == CloseReason.UserClosing) { args.Cancel = true; Hide(); }
            };
            // Closing ends both worker loops, stops any sound and removes the tray icon.
            FormClosed += delegate { stopped.Set(); StopSound(); if (tray != null) tray.Dispose(); };
            // Reading Handle creates the window, so tray callbacks have a window to reach WndProc.
            tray = new Tray(Handle);
            // Both threads are background threads, so they do not keep the process alive.
            new Thread(FetchLoop) { IsBackground = true, Name = "radar-fetch" }.Start();
            new Thread(PlayLoop) { IsBackground = true, Name = "radar-audio" }.Start();
            System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 500 };
            // WaitOne(0) tests the handle without blocking the UI thread.
            poll.Tick += delegate { if (showEvent != null && showEvent.WaitOne(0)) ShowRadar(); };
            poll.Start();
            RefreshRows();
        }

        protected override void SetVisibleCore(bool value)
        {
            // With StartMinimized on, every show request is ignored unless forceVisible is set.
            // model is null only before the constructor assigns it, and then visibility passes
            // through.
            base.SetVisibleCore(value && (forceVisible || model == null || !model.State.StartMinimized));
        }
        public void ShowRadar()
        {
            forceVisible = true;
            // Cleared in finally so later show requests are filtered again even if Show throws.
            try { Show(); } finally { forceVisible = false; }
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == taskbarCreated && tray != null) tray.Add();
            if (message.Msg == Tray.Callback)
            {
                // For tray callbacks the LParam carries the mouse or notify event id, not
                // coordinates.
                int raw = message.LParam.ToInt32();
                if (raw == WM_LBUTTONUP || raw == WM_LBUTTONDBLCLK || raw == NIN_BALLOONUSERCLICK)
                    ShowRadar();
                if (raw == WM_RBUTTONUP)
                    menu.Show(Cursor.Position);
            }
            base.WndProc(ref message);
        }

        private bool StartupEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue("BlackoutRadar") != null;
            }
            catch (Exception) { return false; }
        }
        private void ChangeStartup()
        {
            if (updatingStartup) return;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so a folder with spaces still runs from the Run key.
                    if (startup.Checked) key.SetValue("BlackoutRadar", "\"" + Application.ExecutablePath + "\"");
                    else key.DeleteValue("BlackoutRadar", false);
                }
            }
            catch (Exception)
            {
                // On a registry failure the checkbox is reset to what the registry actually says.
                updatingStartup = true; startup.Checked = StartupEnabled(); updatingStartup = false;
                status.Text = "Não foi possível alterar o início com Windows.";
            }
        }
        private void Save()
        {
            // Runs on both the UI and fetch threads, so its error message goes through UI().
            try { StateFile.Save(statePath, model.State); }
            catch (Exception) { UI(delegate { status.Text = "Não foi possível salvar as preferências e a leitura dos alertas."; }); }
        }
        private void UI(Action action)
        {
            // Posts are dropped once stopping or disposed; BeginInvoke throws
            // InvalidOperationException when the handle is missing, which is swallowed.
            if (stopped.WaitOne(0) || IsDisposed) return;
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }
        private void StopSound()
        {
            // Copied to a local because PlayLoop sets player to null from its own thread.
            SoundPlayer current = player;
            if (current != null) { try { current.Stop(); } catch (Exception) { } }
        }
        private void MarkRead(bool all)
        {
            List<long> ids;
            lock (gate)
            {
                // all takes every stored notice id; otherwise the ids kept in the Tags of the
                // selected rows.
                ids = all ? model.State.Notices.Select(n => n.notification_id).ToList() : list.SelectedItems.Cast<ListViewItem>().Select(i => (long)i.Tag).ToList();
                model.Read(ids); Save();
            }
            // Stopping ends a sound for a notice just marked read; PlayLoop then sees Read and
            // skips it.
            StopSound(); RefreshRows();
        }
        private void RefreshRows()
        {
            // The selection is saved by id and restored as rows are recreated.
            List<long> selected = list.SelectedItems.Cast<ListViewItem>().Select(i => (long)i.Tag).ToList();
            rebuilding = true;
            list.BeginUpdate(); list.Items.Clear();
            lock (gate)
            {
                // Newest first, ordering by id rather than by the date text.
                foreach (Notice notice in model.State.Notices.OrderByDescending(n => n.notification_id))
                {
                    DateTimeOffset parsed;
                    // A parse failure leaves parsed at its default value instead of throwing.
                    DateTimeOffset.TryParse(notice.created_at, out parsed);
                    ListViewItem item = new ListViewItem(notice.notification_id.ToString()) { Tag = notice.notification_id };
                    item.SubItems.Add(parsed.ToLocalTime().ToString("dd/MM HH:mm:ss"));
                    item.SubItems.Add(notice.title);
                    item.SubItems.Add(notice.Read ? "Lida" : "Pendente");
                    item.ForeColor = notice.Read ? Color.DimGray : Color.DarkRed;
                    list.Items.Add(item);
                    item.Selected = selected.Contains(notice.notification_id);
                }
            }
            // ShowDetails runs once after the rebuild, since the events raised during it were
            // ignored.
            list.EndUpdate(); rebuilding = false; ShowDetails();
        }
        private void ShowDetails()
        {
            if (rebuilding || list.SelectedItems.Count == 0) { if (!rebuilding) details.Text = "Selecione uma notificação para ver os detalhes. Fechar a janela mantém o Radar na bandeja."; return; }
            // With several rows selected, only the first is detailed.
            long id = (long)list.SelectedItems[0].Tag;
            lock (gate)
            {
                Notice notice = model.State.Notices.FirstOrDefault(n => n.notification_id == id);
                if (notice != null) details.Text = notice.title + Environment.NewLine + notice.body + Environment.NewLine + "Alerta #" + notice.notification_id + " · " + notice.created_at + Environment.NewLine + (notice.Read ? "Lida neste computador." : "Som repetido a cada minuto até marcar como lida neste computador.");
            }
        }
        private void FetchLoop()
        {
            // Retry delay in seconds after failures, doubling up to 60: 10, 20, 40, 60, 60.
            int interval = 10;
            while (!stopped.WaitOne(0))
            {
                try
                {
                    bool initialized; long cursor;
                    // A snapshot is taken under the lock so the network call runs without holding
                    // gate.
                    lock (gate) { initialized = model.State.Initialized; cursor = model.State.Cursor; }
                    Feed feed = Transport.Fetch(initialized, cursor);
                    // A fetch can take a long time, so the stop signal is rechecked before the
                    // result is applied.
                    if (stopped.WaitOne(0)) break;
                    // Apply's result decides whether anything is written to disk.
                    lock (gate) { if (model.Apply(feed)) Save(); }
                    Connected = true; interval = 10;
                    UI(delegate { status.Text = "Conectado à VPS · última consulta: " + DateTime.Now.ToString("HH:mm:ss"); RefreshRows(); });
                    // has_more fetches the next page immediately; otherwise it waits 10 s, cut
                    // short by a stop.
                    stopped.WaitOne(feed.has_more ? 0 : 10000);
                }
                catch (Exception)
                {
                    Connected = false;
                    UI(delegate { status.Text = "Sem conexão com a VPS. Nova tentativa automática; alertas pendentes preservados."; });
                    stopped.WaitOne(interval * 1000);
                    interval = Math.Min(60, interval * 2);
                }
            }
        }
        private void PlayLoop()
        {
            while (!stopped.WaitOne(0))
            {
                // Due gets the elapsed seconds and returns a list that is used outside the lock.
                List<Notice> due; lock (gate) { due = model.Due(clock.Elapsed.TotalSeconds); }
                foreach (Notice notice in due)
                {
                    if (stopped.WaitOne(0)) break;
                    // Rechecked because the user may have read the notice or turned off
                    // notifications since Due ran.
                    lock (gate) { if (notice.Read || !model.State.Enabled) continue; }
                    // Add returns true only the first time for an id; the posted delegate rechecks
                    // Read and the checkbox on the UI thread.
                    if (announced.Add(notice.notification_id)) UI(delegate { if (!notice.Read && enabled.Checked) tray.Notify(notice.title, notice.body); });
                    try
                    {
                        // ClientModel.Sound chooses the embedded resource name for this notice.
                        using (Stream sound = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ClientModel.Sound(notice)))
                        using (SoundPlayer current = new SoundPlayer(sound))
                        {
                            // Published so StopSound on the UI thread can interrupt this player.
                            player = current; current.Load();
                            // Skipping here runs finally but bypasses Played and the 500 ms pause.
                            lock (gate) { if (notice.Read || !model.State.Enabled) continue; }
                            // Blocks this thread until the sound ends or Stop interrupts it.
                            current.PlaySync();
                        }
                        // Records when this notice last played so Due can schedule its repeat.
                        lock (gate) { model.Played(notice.notification_id, clock.Elapsed.TotalSeconds); }
                    }
                    catch (Exception)
                    {
                        // A failed play is recorded as played too, so Due treats the notice as
                        // just played.
                        lock (gate) { model.Played(notice.notification_id, clock.Elapsed.TotalSeconds); }
                        UI(delegate { status.Text = "Falha ao reproduzir som. Confira o dispositivo de áudio do Windows."; });
                    }
                    finally { player = null; }
                    // 500 ms gap between consecutive sounds, interrupted by a stop.
                    if (stopped.WaitOne(500)) break;
                }
                stopped.WaitOne(500);
            }
        }
        public void ExitRadar()
        {
            // exiting lets FormClosing proceed; stopped is set before Close so the loops and UI()
            // stop first.
            exiting = true; stopped.Set(); StopSound();
            Close();
        }
    }
}
