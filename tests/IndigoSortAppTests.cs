/*
 * Drives the tray launcher class and checks each effect by waiting for an expected line in one log
 * file, whose path the static constructor publishes through STUBS_LOG. Expect clears that log,
 * runs an action, then polls for the line. Tray builds an app, which must log the studio line, and
 * reads its private tray icon by reflection. Click fires a context-menu item chosen by its exact
 * text. IdleCount watches Application.Idle so a message loop started by Main or Application.Run
 * can be seen and ended.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IndigoSortLauncher.Tests
{
    // Reads what the program asked of the stand-ins in stubs/ (the tests run through stubs/run).
    public class IndigoSortAppTests
    {
        const string Studio = "https://media-studio.example/#indigosort", MutexName = "IndigoSort_SingleInstance_Mutex";
        static readonly string Log = Path.Combine(Path.GetTempPath(), "IndigoSort.Tests.log");

        /// <summary>
        /// Set before any test runs, so processes started later see the same log path.
        /// </summary>
        static IndigoSortAppTests() { Environment.SetEnvironmentVariable("STUBS_LOG", Log); }

        static void Expect(string line, Action act)
        {
            // Emptying the log first means only lines written during act can satisfy the check.
            File.WriteAllText(Log, "");
            act();
            for (int i = 0; i < 100 && !File.ReadAllLines(Log).Contains(line); i++) Thread.Sleep(100);
            Assert.Contains(line, File.ReadAllLines(Log));
        }

        // Counts Application.Idle during run(): the first calls first(), a second ends a loop still running.
        static int IdleCount(Action run, Action first)
        {
            int n = 0;
            // Only the first Idle calls first, so a null first is safe when Idle never fires.
            EventHandler idle = (s, e) => { if (n++ == 0) first(); else Application.ExitThread(); };
            Application.Idle += idle;
            try { run(); } finally { Application.Idle -= idle; }
            return n;
        }

        /// <summary>
        /// Pass null as app to read a static field.
        /// </summary>
        static object Field(string name, object app) =>
            typeof(IndigoSortApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(app);

        static NotifyIcon Tray(out IndigoSortApp app)
        {
            IndigoSortApp created = null;
            // Construction alone must open the studio.
            Expect(Studio, () => created = new IndigoSortApp());
            return (NotifyIcon)Field("trayIcon", app = created);
        }

        static void Click(string text, NotifyIcon icon)
        {
            icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
        }

        [Fact]
        public void FirstLaunchOpensStudioAndRunsTrayUntilItsRunEnds()
        {
            // The first Idle calls Application.Exit, so the loop ends before a second Idle and the
            // count is 1.
            Expect(Studio, () => Assert.Equal(1, IdleCount(() => IndigoSortApp.Main(new string[0]), Application.Exit)));
            // No open handle remains under that name once Main returns.
            Assert.False(Mutex.TryOpenExisting(MutexName, out _));
            var icon = Tray(out _);
            Assert.True(icon.Visible && icon.Icon != null);
            Assert.Equal("IndigoSort AI - Autonomous Media Organizer", icon.Text);
        }

        [Fact]
        public void SecondLaunchOnlyOpensStudio()
        {
            using (var mutex = new Mutex(true, MutexName))
            {
                // With the mutex already held, Main must open the studio without starting a loop,
                // so Idle never fires.
                Expect(Studio, () => Assert.Equal(0, IdleCount(() => IndigoSortApp.Main(new string[0]), null)));
                mutex.ReleaseMutex();
            }
            // Main's handle would keep the mutex alive in this process, where a real second launch exits.
            ((Mutex)Field("singleInstanceMutex", null)).Close();
        }

        [Fact]
        public void OpenStudioItemOpensStudio()
        {
            var icon = Tray(out _);
            Expect(Studio, () => Click("Open IndigoSort Studio", icon));
        }

        [Fact]
        public void PicturesItemCreatesFolderAndOpensItInExplorer()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures", "IndigoSort");
            try { Directory.Delete(dir); } catch (IOException) { } // only when it is there and empty
            var icon = Tray(out _);
            Expect(dir, () => Click("Open Sorted Pictures Folder", icon));
            Assert.True(Directory.Exists(dir));
        }

        [Fact]
        public void VisitItemOpensHomePage()
        {
            var icon = Tray(out _);
            Expect("https://media-studio.example", () => Click("Visit ZendeMex Studio", icon));
        }

        [Fact]
        public void ExitRemovesIconAndEndsRun()
        {
            IndigoSortApp app;
            var icon = Tray(out app);
            // Count 1 shows the Exit click ended the loop; a second Idle would otherwise end it
            // and give 2.
            Assert.Equal(1, IdleCount(() => Application.Run(app), () => Click("Exit", icon)));
            Assert.False(icon.Visible);
        }
    }
}
