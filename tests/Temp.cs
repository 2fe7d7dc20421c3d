using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Dorteria.Stubs;
using Xunit;

// The launcher keeps statics (Updater.Source, Program.ExePath) and one settings file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorteria.Tests
{
    /// <summary>Fresh folders for the tests, and a profile of their own for settings and cookies.</summary>
    static class Temp
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "dorteria-tests-" + Guid.NewGuid().ToString("N"));

        static Temp()
        {
            // Mono reads these on every GetFolderPath, so the launcher's profile lands here.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(Root, true); } catch { } };
        }

        public static string Folder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Lets the window's posted work run until the condition holds.</summary>
        public static void Until(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }
    }

    /// <summary>The stand-in server with the demo data, started once and pointed at by the launcher.</summary>
    static class Demo
    {
        public static readonly string GameExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "World of Dorteria.exe");
        static StubServer server;

        public static void Start()
        {
            if (server != null) return;
            string repo = Path.GetDirectoryName(GameExe);
            while (!File.Exists(Path.Combine(repo, "Dorteria.sln"))) repo = Path.GetDirectoryName(repo);
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = new StubServer(port, Path.Combine(repo, "stubs", "data"), GameExe);
            server.Start();
            Updater.Source = server.Address + "downloads/";
            Program.Website = server.Address;
        }
    }
}
