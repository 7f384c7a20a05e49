/*
 * Starts the helper with a hidden Form1 when it gets command-line arguments and no other copy of
 * the same executable is running. Main asks RunningInstance first, then builds the form from the
 * arguments, hides it and runs a message loop that is not tied to any form.
 */
using System;
using System.Reflection;
using System.Management;
using System.Diagnostics;
using System.Windows.Forms;
using System.Resources;

namespace SWAMIHelper2
{
    class Program
    {
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        private const int WS_SHOWNORMAL = 1;
        private static ApplicationContext context;


        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Process instance = RunningInstance();
            // Both conditions must hold; when another copy is running or there are no arguments,
            // Main returns at once and nothing is shown.
            if(instance == null)
            if(args.Length>0){
                Form1 mainForm = new Form1(args);
                mainForm.Size = new System.Drawing.Size(0, 0);
                mainForm.Show();
                mainForm.Visible = false;
                // With no main form set, closing the hidden form does not end this loop.
                context = new ApplicationContext();
                Application.Run(context);
            }
        }
        public static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            foreach (Process process in processes)
            {
                if (process.Id != current.Id)
                {
                    // Another process of the same name counts only when it runs this same file.
                    if (Assembly.GetExecutingAssembly().
                         Location.Replace("/", "\\") ==
                       process.MainModule.FileName)
                    {
                        return process;
                    }
                }
            }
            // Null means no other copy was found.
            return null;
        }

    }
}
