/*
 * Runs the application as a tray-only process: it takes a machine-wide single-instance mutex,
 * starts a Node.js backend on port 4789 if nothing is already listening there, shows a tray menu,
 * and opens the web UI in a browser. A second launch only opens the browser and exits, leaving the
 * first instance's tray icon and backend in place. Application.Run without a form keeps the
 * message loop alive until Exit is chosen from the tray. Cleanup then removes the icon, kills the
 * backend only if this process started it, and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace FreeAdMarketerApp
{
    static class Program
    {
        /// <summary>
        /// The same port is hard-coded in LicenseManager's backend notification URLs.
        /// </summary>
        private const int Port = 4789;
        private static readonly string AppUrl = "http://127.0.0.1:" + Port;
        private static Mutex _singleInstanceMutex;
        private static NotifyIcon _trayIcon;
        private static Process _nodeProcess;

        [STAThread]
        static void Main()
        {
            // ── Single Instance Lock ──
            bool createdNew;
            // The Global prefix makes the mutex visible across user sessions, and createdNew is
            // false when another process already holds it.
            _singleInstanceMutex = new Mutex(true, @"Global\FreeAdMarketerStudio_SingleInstance", out createdNew);
            if (!createdNew)
            {
                LaunchBrowser();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            EnsureServerRunning();
            SetupTray();

            // Automatically open the browser on startup
            LaunchBrowser();

            // Returns only after Application.Exit, which the tray's Exit item calls.
            Application.Run();
            // Cleanup may already have run from the Exit handler. It nulls each field it releases,
            // so this second call does nothing.
            Cleanup();
        }

        /// <summary>
        /// WaitOne bounds the connect attempt. On timeout, disposing the client abandons the
        /// attempt, and a refused connection makes EndConnect throw, which yields false.
        /// </summary>
        private static bool IsPortOpen(string host, int port, int timeoutMs = 1000)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect(host, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (!success) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch { return false; }
        }

        private static void EnsureServerRunning()
        {
            // When something is already listening, _nodeProcess stays null, so Cleanup never kills
            // a backend it did not start.
            if (IsPortOpen("127.0.0.1", Port, 500)) return;

            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            string serverScript = Path.Combine(basePath, "server.js");
            if (!File.Exists(serverScript))
            {
                // Check parent folder for dev run
                string parentScript = Path.Combine(basePath, "..", "server.js");
                // Falls back to a server.js one folder up; if neither file exists, the app
                // continues without starting a backend.
                if (File.Exists(parentScript)) serverScript = Path.GetFullPath(parentScript);
            }

            if (File.Exists(serverScript))
            {
                try
                {
                    // With shell execution off, node.exe is found through PATH. If it is missing,
                    // Process.Start throws and the warning below is shown.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "node.exe",
                        Arguments = "\"" + serverScript + "\"",
                        WorkingDirectory = Path.GetDirectoryName(serverScript),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    _nodeProcess = Process.Start(psi);

                    // Wait for port up
                    for (int i = 0; i < 25; i++)
                    {
                        Thread.Sleep(200);
                        if (IsPortOpen("127.0.0.1", Port, 300)) break;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not start node backend:\n" + ex.Message, "OmniPromo Studio Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        public static void LaunchBrowser()
        {
            try
            {
                // Open in Edge app window mode for native cinematic app feel, or standard browser
                var psi = new ProcessStartInfo
                {
                    FileName = "msedge.exe",
                    Arguments = "--app=\"" + AppUrl + "\" --window-size=1360,880",
                    UseShellExecute = true
                };
                // If Edge cannot be started, the catch opens the URL with the default handler, and
                // errors there are ignored.
                Process.Start(psi);
            }
            catch
            {
                try { Process.Start(AppUrl); } catch { }
            }
        }

        private static void SetupTray()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("🚀 Open Free Ad Marketer Studio", null, (s, e) => LaunchBrowser());
            menu.Items.Add("-");
            menu.Items.Add("🔑 License & Activation", null, (s, e) => OpenLicenseDialog());
            // Unlike the dialog's Buy button, this call has no try/catch, so a launch failure is
            // not caught here.
            menu.Items.Add("💳 Buy PRO License ($29.00 - PayPal)", null, (s, e) => Process.Start(LicenseManager.BuyUrl));
            menu.Items.Add("-");
            menu.Items.Add("❌ Exit", null, (s, e) => { Cleanup(); Application.Exit(); });

            _trayIcon = new NotifyIcon
            {
                Text = "Free Ad Marketer Studio PRO",
                Icon = System.Drawing.SystemIcons.Application,
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, e) => LaunchBrowser();
        }

        public static void OpenLicenseDialog()
        {
            using (var dlg = new LicenseDialog())
            {
                // Shown modally on the tray's UI thread, and disposed by the using block when it
                // closes.
                dlg.ShowDialog();
            }
        }

        private static void Cleanup()
        {
            if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayIcon = null; }
            if (_nodeProcess != null && !_nodeProcess.HasExited) { try { _nodeProcess.Kill(); } catch { } _nodeProcess.Dispose(); _nodeProcess = null; }
            // ReleaseMutex throws if the calling thread does not own the mutex; that is caught so
            // disposal still happens.
            if (_singleInstanceMutex != null) { try { _singleInstanceMutex.ReleaseMutex(); } catch { } _singleInstanceMutex.Dispose(); _singleInstanceMutex = null; }
        }
    }
}
