using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dorteria
{
    /// <summary>
    /// The WebView2 assemblies travel embedded in the exe. They are unpacked into a per-user
    /// folder and resolved from there when first asked for.
    /// </summary>
    static class WebRuntime
    {
        /// <summary>The WebView2 SDK build the embedded DLLs come from.</summary>
        public const string SdkVersion = "1.0.2903.40";

        static string Root
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dorteria Launcher");
            }
        }

        /// <summary>Put these DLLs in our folder rather than the GAC or next to the exe.</summary>
        public static string Folder
        {
            get
            {
                return Path.Combine(Root, "webview2", SdkVersion);
            }
        }

        /// <summary>
        /// Somewhere to keep cookies, cache and local storage that survives launcher updates.
        /// WebView2 defaults to a folder NAMED FOR THE EXE — an update that renames it would
        /// log everyone out.
        /// </summary>
        public static string UserData
        {
            get { return Path.Combine(Root, "web"); }
        }

        static bool hooked, unpacked;

        /// <summary>Call once, before anything can throw the first AssemblyResolve.</summary>
        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // Only WebView2 assemblies are answered. Returning null for others lets normal
            // resolution continue.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
            {
                string name = new AssemblyName(e.Name).Name;
                if (!name.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase))
                    return null;
                // Unpacking is deferred until the first time a WebView2 assembly is requested.
                if (!Unpack()) return null;
                string dll = Path.Combine(Folder, name + ".dll");
                return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
            };
        }

        static string LoaderResource()
        {
            // An ARM64 machine gets the ARM64 loader whatever the process bitness. Elsewhere the
            // choice follows Is64BitProcess.
            string arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            if (arch == "ARM64") return "webview2.loader.arm64.dll";
            return Environment.Is64BitProcess ? "webview2.loader.x64.dll" : "webview2.loader.x86.dll";
        }

        /// <summary>
        /// Write the embedded DLLs next to each other. Rewritten only when the size differs —
        /// a file of the right size is left in place, so launching is free after the first time.
        /// </summary>
        public static bool Unpack()
        {
            if (unpacked) return true;
            try
            {
                Directory.CreateDirectory(Folder);
                // The managed pair has to sit together: Microsoft.Web.WebView2.WinForms.dll
                // resolves Microsoft.Web.WebView2.Core.dll by NAME. The loader is a NATIVE dll
                // found by the OS, never an AssemblyResolve, so it keeps its real name.
                string[][] files = new[] {
                    new[] { "webview2.core.dll",     "Microsoft.Web.WebView2.Core.dll" },
                    new[] { "webview2.winforms.dll", "Microsoft.Web.WebView2.WinForms.dll" },
                    new[] { LoaderResource(),        "WebView2Loader.dll" },
                };
                foreach (var f in files)
                {
                    byte[] data = Theme.Resource(f[0]);
                    string path = Path.Combine(Folder, f[1]);
                    // The embedded bytes are compared only by length. A file of equal size but
                    // different content is not replaced.
                    if (!File.Exists(path) || new FileInfo(path).Length != data.Length)
                    {
                        // Data is written to .part and then moved into place, so an interrupted
                        // write never leaves a truncated DLL under the real name.
                        File.WriteAllBytes(path + ".part", data);
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(path + ".part", path);
                    }
                }
                unpacked = true;
            }
            catch { unpacked = false; }
            return unpacked;
        }
    }

    /// <summary>
    /// A web view that is CONTAINED to one site and dark from first paint.
    ///
    /// A link to anywhere that is not the site, whether followed or opened as a new window,
    /// is handed to the default browser instead of being shown here, where it would share
    /// this view's cookies.
    /// </summary>
    class WebHost : Panel
    {
        readonly string host;
        public event Action<string> TitleChanged;
        public event Action Changed;
        public bool Ready { get; private set; }

        readonly WebView2 view = new WebView2();

        public WebHost(string website)
        {
            host = HostOf(website);
            BackColor = Theme.Bg;
            view.DefaultBackgroundColor = Theme.Bg;
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
        }

        static string HostOf(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) ? u.Host.ToLowerInvariant() : "";
        }

        bool Ours(string url)
        {
            Uri u;
            // An unparsable URL is treated as ours and stays in the view. Among non-http schemes
            // only about, data and blob stay.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return true;
            if (u.Scheme != "http" && u.Scheme != "https")
                return u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob";
            string h = u.Host.ToLowerInvariant();
            string bare = host.StartsWith("www.") ? host.Substring(4) : host;
            return h == host || h == bare || h.EndsWith("." + bare);
        }

        /// <summary>null when the view can run here, otherwise why it could not.</summary>
        public static string Unavailable()
        {
            if (!WebRuntime.Unpack())
                return "the launcher couldn't unpack its web files into " + WebRuntime.Folder;
            try
            {
                // The loader folder must be set before any environment call, or WebView2 looks for
                // WebView2Loader.dll elsewhere.
                CoreWebView2Environment.SetLoaderDllFolderPath(WebRuntime.Folder);
                string v = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                return string.IsNullOrEmpty(v) ? "Microsoft Edge WebView2 Runtime isn't installed" : null;
            }
            catch (WebView2RuntimeNotFoundException) { return "Microsoft Edge WebView2 Runtime isn't installed"; }
            catch (Exception e) { return e.GetBaseException().Message; }
        }

        public async Task Start()
        {
            Directory.CreateDirectory(WebRuntime.UserData);
            // Passing UserData explicitly keeps cookies in a folder that doesn't depend on the
            // exe's name.
            var env = await CoreWebView2Environment.CreateAsync(null, WebRuntime.UserData);
            await view.EnsureCoreWebView2Async(env);
            var c = view.CoreWebView2;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = true;   // copy/reload stay

            // The page paints its own dark elements; this makes everything under it dark too.
            try { c.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark; }
            catch { }
            view.ZoomFactor = 0.9;

            c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Handled without a new window. Our pages open in this view and everything else
                // opens in the default browser.
                e.Handled = true;
                if (Ours(e.Uri)) c.Navigate(e.Uri);
                else Program.Open(e.Uri);
            };
            c.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!Ours(e.Uri))
                {
                    e.Cancel = true;
                    Program.Open(e.Uri);
                }
            };
            c.DocumentTitleChanged += delegate
            {
                if (TitleChanged != null) TitleChanged(c.DocumentTitle);
            };
            c.HistoryChanged += delegate { if (Changed != null) Changed(); };
            c.SourceChanged += delegate { if (Changed != null) Changed(); };
            // Ready is set only after the handlers are attached. Go, Back, Reload and Url do
            // nothing until then.
            Ready = true;
        }

        public void Go(string url)
        {
            if (Ready) view.CoreWebView2.Navigate(url);
        }

        public bool CanGoBack { get { return Ready && view.CanGoBack; } }

        public void Back()
        {
            if (CanGoBack) view.GoBack();
        }

        public void Reload()
        {
            if (Ready) view.Reload();
        }

        public string Url { get { return Ready && view.Source != null ? view.Source.ToString() : ""; } }
    }
}
