/*
 * Starts the radar client as one instance per user session. A named mutex decides whether this
 * process owns the instance, and a named auto-reset event lets a second launch signal the running
 * one and exit. The owning process picks a state file path, runs the form on the UI thread, and
 * releases the mutex when the form ends. Smoke-test mode uses a random instance name and a temp
 * folder, then after fifteen seconds writes the form's connection and tray flags to a result file
 * and exits.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace BlackoutRadar
{
    static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Smoke mode needs exactly two arguments: the flag and the path of the result file
            // written later.
            bool smokeTest = args.Length == 2 && args[0] == "--smoke-test";
            // A fresh GUID gives each smoke run its own mutex, event and temp folder, apart from
            // the "main" instance.
            string instanceName = smokeTest ? Guid.NewGuid().ToString("N") : "main";
            bool created;
            using (Mutex mutex = new Mutex(true, @"Local\BlackoutRadarClient_" + instanceName, out created))
            using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BlackoutRadarShow_" + instanceName))
            {
                // Another process already holds the mutex, so wake it through the shared event and
                // quit without opening a form.
                if (!created) { show.Set(); return; }

                string statePath = smokeTest
                    ? Path.Combine(Path.GetTempPath(), "radar-smoke-" + instanceName, "client.json")
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BlackoutRadar", "client.json");

                try
                {
                    try
                    {
                        using (RadarForm form = new RadarForm(statePath, show))
                        {
                            if (smokeTest)
                            {
                                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 15000 };
                                timer.Tick += delegate
                                {
                                    timer.Stop();
                                    File.WriteAllText(args[1],
                                        StateFile.Json.Serialize(new { form.Connected, form.TrayAdded }),
                                        System.Text.Encoding.UTF8);
                                    form.ExitRadar();
                                };
                                timer.Start();
                            }
                            Application.Run(form);
                        }
                    }
                    catch (Exception)
                    {
                        // In smoke mode a startup failure becomes a JSON marker in the result file
                        // instead of a dialog.
                        if (smokeTest) File.WriteAllText(args[1], "{\"startup_error\":true}");
                        else MessageBox.Show("Não foi possível iniciar o Blackout Radar. Verifique as permissões da pasta do usuário.",
                            "Blackout Radar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    // This is reached only when this process created, and so owns, the mutex.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
