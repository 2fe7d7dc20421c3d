using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Dorteria
{
    static class Program
    {
        /// <summary>The running launcher; a field, so a test can put it somewhere else.</summary>
        public static string ExePath = typeof(Program).Assembly.Location;

        /// <summary>The site the Account and Website pages talk to.</summary>
        public static string Website = "https://www.dorteria.example/";

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // --source URL and --website URL point the launcher at another server.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--source") Updater.Source = args[i + 1];
                if (args[i] == "--website") Website = args[i + 1];
            }
            // Before anything that names a WebView2 type is compiled.
            WebRuntime.Hook();
            Application.Run(new LauncherForm());
        }

        /// <summary>Opens a link in the default browser, or a folder in the file viewer.</summary>
        public static void Open(string url)
        {
            // Nothing to open it with is no reason to stop the launcher.
            try { Process.Start(url); }
            catch { }
        }
    }
}
