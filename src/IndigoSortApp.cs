/*
 * Runs a Windows system-tray launcher that opens a web studio page in the default browser and a
 * pictures folder in Explorer. Main takes a named mutex so that only the first process builds the
 * tray, while a later launch just opens the studio page and exits. The tray menu and double-click
 * both call the same static helpers, which show a message box instead of throwing when a start
 * fails.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace IndigoSortLauncher
{
    public class IndigoSortApp : ApplicationContext
    {
        private const string APP_URL = "https://media-studio.example/#indigosort";
        private const string LOCAL_URL = "http://localhost:3000/#indigosort";
        private NotifyIcon trayIcon;
        private static Mutex singleInstanceMutex = null;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Attempt to create a named system mutex for single instance safety
            bool createdNew;
            // Passing true requests initial ownership. createdNew is false when another process
            // already holds a mutex with this name, so the check below tells a first launch from a
            // repeat one.
            singleInstanceMutex = new Mutex(true, "IndigoSort_SingleInstance_Mutex", out createdNew);
            if (!createdNew)
            {
                // Already running; open the studio in the browser instead
                OpenStudio();
                return;
            }

            try
            {
                // Blocks on the message loop until Application.Exit is called from the tray menu.
                Application.Run(new IndigoSortApp());
            }
            finally
            {
                if (singleInstanceMutex != null)
                {
                    // ReleaseMutex throws if this thread does not own the mutex, so the exception
                    // is swallowed to let Close still run.
                    try { singleInstanceMutex.ReleaseMutex(); } catch { }
                    singleInstanceMutex.Close();
                }
            }
        }

        public IndigoSortApp()
        {
            InitializeTray();
            OpenStudio(); // Open the studio immediately on launch
        }

        private void InitializeTray()
        {
            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("Open IndigoSort Studio", null, (s, e) => OpenStudio());
            contextMenu.Items.Add("Open Sorted Pictures Folder", null, (s, e) => OpenPicturesFolder());
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("Visit ZendeMex Studio", null, (s, e) => Process.Start(new ProcessStartInfo("https://media-studio.example") { UseShellExecute = true }));
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("Exit", null, (s, e) => 
            {
                // Hiding the icon before exiting keeps a stale icon from lingering in the
                // notification area.
                trayIcon.Visible = false;
                Application.Exit();
            });

            trayIcon = new NotifyIcon()
            {
                Icon = SystemIcons.Application,
                ContextMenuStrip = contextMenu,
                Text = "IndigoSort AI - Autonomous Media Organizer",
                Visible = true
            };
            trayIcon.DoubleClick += (s, e) => OpenStudio();

            // The balloon is requested for 3000 milliseconds, but Windows may adjust how long it
            // stays.
            trayIcon.ShowBalloonTip(3000, "IndigoSort AI Active", "Click the tray icon to open Media Organizer anytime.", ToolTipIcon.Info);
        }

        private static void OpenStudio()
        {
            try
            {
                // UseShellExecute lets the shell hand the address to the registered browser, since
                // a URL cannot be started as an executable.
                Process.Start(new ProcessStartInfo(APP_URL) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open browser: " + ex.Message, "IndigoSort", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void OpenPicturesFolder()
        {
            try
            {
                string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string targetDir = System.IO.Path.Combine(userProfileDir, "Pictures", "IndigoSort");
                
                // Creates the folder on first use so that Explorer has a real path to open.
                if (!System.IO.Directory.Exists(targetDir))
                {
                    System.IO.Directory.CreateDirectory(targetDir);
                }
                
                Process.Start("explorer.exe", targetDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open pictures folder: " + ex.Message, "IndigoSort", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
