using System;
using System.IO;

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
        }

        public static string Folder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
