using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace CalviTec
{
    /// <summary>
    /// Starts one instance per user. A second start asks the first one's main window to show
    /// itself and exits; where no window handle is found, as under Mono, it just exits.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// A private message in the WM_APP range (0x8000-0xBFFF) that MainForm.WndProc answers by
        /// restoring the window.
        /// </summary>
        public const uint OpenMessage = 0x8000 + 0x4C54;
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        [STAThread]
        static void Main()
        {
            bool first;
            using (Mutex instance = new Mutex(true, "Local\\CalviTec.AutoLogin." + Environment.UserName, out first))
            {
                if (!first) { ActivateOther(); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalviTec.ini");
                Settings settings;
                try { settings = Settings.Load(ini); }
                catch (Exception e) { MessageBox.Show("Cannot load " + ini + ": " + e.Message, "CalviTec Auto-Login"); return; }
                Application.Run(new MainForm(settings, ini));
            }
        }

        static void ActivateOther()
        {
            Process self = Process.GetCurrentProcess();
            foreach (Process other in Process.GetProcessesByName(self.ProcessName))
                using (other)
                {
                    IntPtr window = other.Id == self.Id ? IntPtr.Zero : GameWindow.Handle(other);
                    if (window != IntPtr.Zero) { PostMessage(window, OpenMessage, IntPtr.Zero, IntPtr.Zero); return; }
                }
        }
    }
}
