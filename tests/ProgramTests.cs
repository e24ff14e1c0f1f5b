/*
 * Drives the tray program and its licence dialog in-process through xUnit, reading and calling the
 * program's private static members by reflection. A class fixture points HOME, XDG_CONFIG_HOME,
 * PATH and BROWSER_LOG into a temporary directory and links data/ beside the program into it. Each
 * test's constructor then deletes the licence files and the browser log. Tests either run Main's
 * message loop and act from a WinForms timer tick before clicking Exit, or show the dialog
 * directly. Modal forms are found and closed by a second timer. Parallel runs are disabled because
 * every test shares environment variables, static fields and one backend address.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeAdMarketerApp.Tests
{
    // A temporary HOME for the licence files, stubs/ first on PATH and the browser stand-in's log,
    // as the README's start command has them; data/ beside the program links into that HOME.
    public sealed class TestHome : IDisposable
    {
        /// <summary>
        /// Static and computed once per process from a fresh GUID, so the fixture and the test
        /// class's static paths name the same directory.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "admarketer-" + Guid.NewGuid().ToString("N"));
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        public TestHome()
        {
            Directory.CreateDirectory(Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("HOME", Home);
            // Set under Home so the program's application-data folder resolves to Home/.config,
            // which is where the tests' AppDataLicense path looks.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("BROWSER_LOG", Path.Combine(Home, "browser.log"));
            // Four directories above the output folder. Putting stubs first on PATH lets its
            // executables shadow same-named system ones for the program and every child process.
            var stubs = Path.GetFullPath(Path.Combine(BaseDir, "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The -sfn flags replace an existing link rather than nesting a new one inside it. The
            // quotes keep each path one argument. WaitForExit ensures the link exists before any
            // test runs.
            Process.Start("ln", "-sfn \"" + Path.Combine(Home, "data") + "\" \"" + Path.Combine(BaseDir, "data") + "\"").WaitForExit();
        }

        public void Dispose()
        {
            // Removes the link in the output folder; the recursive delete then removes the licence
            // files and log under Home.
            File.Delete(Path.Combine(BaseDir, "data"));
            Directory.Delete(Home, true);
        }
    }

    public class ProgramTests : IClassFixture<TestHome>
    {
        /// <summary>
        /// Every test expects the program's backend to answer at this address.
        /// </summary>
        private const string AppUrl = "http://127.0.0.1:4789";
        /// <summary>
        /// Looked up by name in the assembly that holds LicenseDialog; the Field and Call helpers
        /// reflect over this type.
        /// </summary>
        private static readonly Type Program = typeof(LicenseDialog).Assembly.GetType("FreeAdMarketerApp.Program");
        private static readonly string AppDataLicense = Path.Combine(TestHome.Home, ".config", "NorvaVo", "ad_marketer_license.json");
        private static readonly string DataLicense = Path.Combine(TestHome.Home, "data", "license.json");
        private static readonly string BrowserLog = Path.Combine(TestHome.Home, "browser.log");

        public ProgramTests()
        {
            // File.Delete ignores a missing file but throws on a missing directory, so the config
            // subfolder must exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(AppDataLicense));
            File.Delete(AppDataLicense);
            File.Delete(DataLicense);
            File.Delete(BrowserLog);
        }

        private static object Field(string name) => Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private static void Call(string method) => Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        /// <summary>
        /// Matches the first menu item whose text contains the substring; First throws if none
        /// does.
        /// </summary>
        private static ToolStripItem Item(NotifyIcon tray, string text) => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.Contains(text));
        /// <summary>
        /// Searches only the children of the form's direct controls, so the button must sit inside
        /// a container.
        /// </summary>
        private static Button Button(Form form, string text) => form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()).First(b => b.Text.Contains(text));
        /// <summary>
        /// A missing log counts as zero browser requests.
        /// </summary>
        private static string[] Browsed() => File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog) : new string[0];

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 50 times at 100 ms, about five seconds, then asserts once more on the
            // final state.
            for (var i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        private static bool Answers()
        {
            // Any WebException counts as not answering, whether the connection is refused or the
            // request fails.
            try { Get(); return true; }
            catch (WebException) { return false; }
        }

        private static string Get()
        {
            using (var web = new WebClient()) return web.DownloadString(AppUrl + "/");
        }

        // Runs Program.Main on this thread; once its loop runs, does what the test asks, then clicks the tray's Exit.
        private static void RunMain(Action<NotifyIcon> whileRunning)
        {
            Exception failure = null;
            // A WinForms timer ticks only through a message loop, so the tick cannot fire until
            // Main has started its loop on this thread.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Stopped first because WaitFor and nested modal loops inside the action would
                    // otherwise let it tick again.
                    timer.Stop();
                    var tray = (NotifyIcon)Field("_trayIcon");
                    try { whileRunning(tray); }
                    catch (Exception ex) { failure = ex; }
                    Item(tray, "Exit").PerformClick();
                };
                timer.Start();
                // Invoked with no arguments, so Main must take no parameters. It blocks until the
                // Exit click ends the loop.
                Call("Main");
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Shows the licence dialog, lets the test click it, then closes it.
        private static void WithDialog(Action<LicenseDialog> use)
        {
            using (var dlg = new LicenseDialog())
            {
                // Shown modelessly, so clicks work without a message loop; the using disposes it
                // after Close.
                dlg.Show();
                use(dlg);
                dlg.Close();
            }
        }

        // Runs open, which puts up a modal form; once the form of that type is up, read looks at it and it is closed.
        private static T ReadModal<T>(Action open, string formType, Func<Form, T> read)
        {
            var result = default(T);
            using (var closer = new Timer { Interval = 50 })
            {
                closer.Tick += (s, e) =>
                {
                    // Runs inside the nested loop that the modal form starts, matching on the
                    // runtime type name every 50 ms. If the form never appears, open returns, the
                    // timer is disposed and the result stays default.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == formType);
                    if (form == null) return;
                    closer.Stop();
                    result = read(form);
                    // Closing ends the modal loop, which lets open return.
                    form.Close();
                };
                closer.Start();
                open();
            }
            return result;
        }

        [Fact]
        public void Start_RunsBackendAndOpensStudio_ExitStopsBackend()
        {
            RunMain(tray =>
            {
                Assert.True(tray.Visible);
                Assert.Contains("Trial Mode", Get());
                WaitFor(() => Browsed().Contains(AppUrl));
            });
            // Exit must reset all three statics to null, not just hide the tray.
            Assert.Null(Field("_trayIcon"));
            Assert.Null(Field("_nodeProcess"));
            Assert.Null(Field("_singleInstanceMutex"));
            // The backend may take a moment to stop after Exit, so this polls until requests fail.
            WaitFor(() => !Answers());
        }

        [Fact]
        public void TrayOpenItemAndDoubleClick_AskBrowserForStudio()
        {
            RunMain(tray =>
            {
                // Waits for the startup request first, so the count baseline is one; Open and the
                // double-click each add one, making three.
                WaitFor(() => Browsed().Length == 1);
                Item(tray, "Open").PerformClick();
                // OnDoubleClick is protected, so it is invoked by reflection to raise the event
                // without a mouse.
                typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty });
                WaitFor(() => Browsed().Length == 3);
                Assert.All(Browsed(), url => Assert.Equal(AppUrl, url));
            });
        }

        [Fact]
        public void TrayLicenseItem_OpensDialogWithStatusUnderHeader()
        {
            RunMain(tray =>
            {
                var seen = ReadModal(() => Item(tray, "License").PerformClick(), "LicenseDialog", dlg =>
                {
                    var status = Field<Label>(dlg, "lblStatus");
                    var header = dlg.Controls.Cast<Control>().First(c => c.Dock == DockStyle.Top);
                    // The status label's top in form coordinates assumes one nesting level. For
                    // example, a parent at 60 plus a label at 10 gives 70, which passes against a
                    // header ending at 60.
                    return Tuple.Create(status.Text, status.Parent.Top + status.Top, header.Bottom);
                });
                Assert.Contains("Trial Mode", seen.Item1);
                Assert.True(seen.Item2 >= seen.Item3, "status line at " + seen.Item2 + " should be under the header, which ends at " + seen.Item3);
            });
        }

        [Fact]
        public void DialogStatus_ShowsTrialAndKeySavedAsLicenseKey()
        {
            // Saved under license_key with a signature that is refused. The dialog still loads it
            // into the box but reports trial, using the same colour the deactivate message uses.
            File.WriteAllText(AppDataLicense, "{\"license_key\": \"SELDAREN-ADS-12345678-00000000\"}");
            WithDialog(dlg =>
            {
                Assert.Contains("Trial Mode", Field<Label>(dlg, "lblStatus").Text);
                Assert.Equal(Color.FromArgb(234, 179, 8), Field<Label>(dlg, "lblStatus").ForeColor);
                Assert.Equal("SELDAREN-ADS-12345678-00000000", Field<TextBox>(dlg, "txtKey").Text);
            });
        }

        [Fact]
        public void DialogActivate_RefusedKeysShowRedMessageAndSaveNothing()
        {
            WithDialog(dlg =>
            {
                // An empty key and a well-formed key with a wrong signature are each refused in
                // turn on the same dialog.
                foreach (var key in new[] { "", "SELDAREN-ADS-12345678-00000000" })
                {
                    Field<TextBox>(dlg, "txtKey").Text = key;
                    Button(dlg, "Activate").PerformClick();
                    Assert.Equal(Color.FromArgb(239, 68, 68), Field<Label>(dlg, "lblMsg").ForeColor);
                    Assert.Contains("Invalid license key", Field<Label>(dlg, "lblMsg").Text);
                }
                Assert.Contains("Trial Mode", Field<Label>(dlg, "lblStatus").Text);
            });
            Assert.False(File.Exists(AppDataLicense));
            Assert.False(File.Exists(DataLicense));
        }

        [Fact]
        public void DialogBuy_OpensPurchaseAddressOrSaysBrowserCouldNotOpen()
        {
            string message = null;
            // Reads the private text field of the framework's message box form; it stays null when
            // no box appears.
            WithDialog(dlg => message = ReadModal(() => Button(dlg, "Buy").PerformClick(), "MessageBoxForm", box => Field<string>(box, "msgbox_text")));
            // Debian's Mono never hands an address to xdg-open, so there the message is what the user sees.
            if (message != null) Assert.StartsWith("Could not open browser: ", message);
            else WaitFor(() => Browsed().Contains(LicenseManager.BuyUrl));
        }

        [Fact]
        public void DialogDeactivate_DeletesBothFilesAndTellsBackend()
        {
            // Two different keys let the test see which file the dialog reads first.
            File.WriteAllText(AppDataLicense, "{\"key\":\"SELDAREN-ADS-1-2\"}");
            File.WriteAllText(DataLicense, "{\"key\":\"SELDAREN-ADS-3-4\"}");
            // Starts the backend without Main or the tray.
            Call("EnsureServerRunning");
            try
            {
                // Activates the data/ key on the backend, so the page shows it before
                // deactivation.
                using (var web = new WebClient()) web.UploadString(AppUrl + "/api/license/activate", "{\"key\":\"SELDAREN-ADS-3-4\"}");
                Assert.Contains("SELDAREN-ADS-3-4", Get());
                WithDialog(dlg =>
                {
                    // the key saved under "key" in data/ beside the program comes before the AppData file
                    Assert.Equal("SELDAREN-ADS-3-4", Field<TextBox>(dlg, "txtKey").Text);
                    Button(dlg, "Deactivate").PerformClick();
                    Assert.Equal("", Field<TextBox>(dlg, "txtKey").Text);
                    Assert.Equal(Color.FromArgb(234, 179, 8), Field<Label>(dlg, "lblMsg").ForeColor);
                    Assert.Contains("Trial Mode", Field<Label>(dlg, "lblStatus").Text);
                });
                Assert.False(File.Exists(AppDataLicense));
                Assert.False(File.Exists(DataLicense));
                // Deactivation must reach the backend too, returning its page to trial.
                Assert.Contains("Trial Mode", Get());
            }
            finally
            {
                // In finally, so the backend stops even when an assertion fails.
                Call("Cleanup");
            }
        }

        [Fact]
        public void VerifyKeyHMAC_RefusesEmptyWrongFormAndWrongSignature()
        {
            Assert.False(LicenseManager.VerifyKeyHMAC(null));
            Assert.False(LicenseManager.VerifyKeyHMAC("   "));
            // Cases: null, whitespace only, one dash-separated part short, a wrong first part, and
            // the right shape with a signature that does not match.
            Assert.False(LicenseManager.VerifyKeyHMAC("SELDAREN-ADS-12345678"));
            Assert.False(LicenseManager.VerifyKeyHMAC("OTHER-ADS-12345678-00000000"));
            Assert.False(LicenseManager.VerifyKeyHMAC("SELDAREN-ADS-12345678-00000000"));
        }
    }
}
