/*
 * Runs the program as an MSIX-packaged app against an HTTP server on a free loopback port, which
 * answers version.txt with serverVersion and any other path with the Msix bytes. Each test writes
 * config.json into the package's LocalState folder under Kiosk's XDG_DATA_HOME, starts the program
 * and follows its update check. Approval hands over to the helper and exits; refusal or no newer
 * version opens the portal. A daily limit skips the request, and a helper left from a previous
 * start is ended and removed. Dispose closes the program and the server, then deletes the
 * manifest.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace appMelbelix.Tests
{
    /// <summary>Starts as a packaged (MSIX) app against an update server of the test's own on 127.0.0.1.</summary>
    public sealed class UpdateTests : IDisposable
    {
        /// <summary>
        /// These are not a real package; the test only checks that the helper downloads exactly
        /// these bytes.
        /// </summary>
        private static readonly byte[] Msix = Encoding.ASCII.GetBytes("PK stand-in msix");
        private readonly string manifest = Path.Combine(AppContext.BaseDirectory, "AppxManifest.xml");
        private readonly HttpListener server = new HttpListener();
        private readonly List<string> asked = new List<string>();
        private readonly string updateUrl;
        private Kiosk kiosk = new Kiosk();
        private string serverVersion = "1.0.1.0";

        public UpdateTests()
        {
            File.WriteAllText(manifest, "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                "<Identity Name=\"appMelbelix.Teszt\" Publisher=\"CN=Teszt\" Version=\"1.0.0.0\" /></Package>");
            // Binding to port 0 makes the system pick a free port, which is read back and released
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            updateUrl = "http://127.0.0.1:" + port + "/install";
            // HttpListener prefixes must end in a slash, and every request under /install/ reaches
            // Serve.
            server.Prefixes.Add(updateUrl + "/");
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Mirrors the stub ApplicationData path &lt;local app data&gt;/Packages/&lt;package
        /// name&gt;/LocalState, where local app data resolves to Kiosk's XDG_DATA_HOME.
        /// </summary>
        private string LocalState => Path.Combine(kiosk.DataHome, "Packages", "appMelbelix.Teszt", "LocalState");

        private void Serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContext throw, and that ends this
                // thread.
                try { context = server.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                string file = context.Request.Url.AbsolutePath;
                lock (asked) asked.Add(file);
                // The version is sent with a trailing CRLF, so the program has to cope with a line
                // break after the number.
                byte[] body = file.EndsWith("/version.txt") ? Encoding.ASCII.GetBytes(serverVersion + "\r\n") : Msix;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private void Start(int updateNap = 0)
        {
            kiosk.WriteConfig(LocalState, "{\"htmlUrl\":\"http://127.0.0.1:8090/portal.aspx\",\"updateUrl\":\"" + updateUrl +
                "\",\"isLog\":true,\"updateNap\":" + updateNap + "}");
            kiosk.Start();
        }

        [Fact]
        public void A_newer_version_approved_hands_over_to_the_helper_and_exits()
        {
            Start();
            kiosk.Press("Yes");
            Assert.True(kiosk.Exited());

            string log = kiosk.Log;
            // With package identity the log lives in LocalState/logs rather than in the
            // plain-start folder.
            Assert.Equal(Path.Combine(LocalState, "logs", "app.log"), Form1.logPath);
            Assert.Contains("Frissítés elérhető: 1.0.0.0 → 1.0.1.0", log);
            Assert.Contains("Felhasználó jóváhagyta a frissítést", log);
            // An approved check leaves last_update_check.txt behind; the daily-limit test writes
            // the same file by hand.
            Assert.True(File.Exists(Path.Combine(LocalState, "last_update_check.txt")));

            string helperDir = Path.Combine(Path.GetTempPath(), "UpdateHelperStandalone");
            string helperLog = Path.Combine(helperDir, "updatehelper.log");
            Kiosk.Until(() => File.Exists(helperLog) && File.ReadAllText(helperLog).Contains("Telepítés kihagyva"), "the helper");
            // The arguments are logged joined by " | ": the MSIX URL (updateUrl plus
            // /appMelbelix.msix), then isLog, the server version, the program's path (not checked
            // here) and isDebug, which is False when the config omits it.
            Assert.Contains("Argumentumok: " + updateUrl + "/appMelbelix.msix | True | 1.0.1.0 | ", File.ReadAllText(helperLog));
            Assert.EndsWith(" | False", File.ReadAllLines(helperLog)[0]);
            Assert.Equal(Msix, File.ReadAllBytes(Path.Combine(helperDir, "appMelbelix.msix")));
            // TrimEnd('/') is needed because AppContext.BaseDirectory ends in a separator.
            Assert.Equal(helperDir, File.ReadAllText(Path.Combine(Path.GetTempPath(), "helper_last_dir.txt")).TrimEnd('/'));
        }

        [Fact]
        public void A_refused_or_no_newer_version_goes_on_to_the_portal()
        {
            Start();
            kiosk.Press("No");
            kiosk.WaitForOutput("navigate http://127.0.0.1:8090/portal.aspx");
            Assert.Contains("Felhasználó elutasította a frissítést", kiosk.Log);
            // The first kiosk is disposed so that a second start can run in turn on the shared UI
            // thread, against the same server.
            kiosk.Dispose();

            serverVersion = "1.0.0.0";
            kiosk = new Kiosk();
            Start();
            kiosk.WaitForOutput("navigate http://127.0.0.1:8090/portal.aspx");
            Assert.Contains("Nincs új frissítés", kiosk.Log);
        }

        [Fact]
        public void The_daily_limit_skips_the_check()
        {
            Directory.CreateDirectory(LocalState);
            // A check file dated today with 1 on its second line, together with updateNap 1, must
            // make the program skip the check, so the server receives no request.
            File.WriteAllLines(Path.Combine(LocalState, "last_update_check.txt"), new[] { DateTime.Today.ToString("yyyy-MM-dd"), "1" });
            Start(updateNap: 1);
            kiosk.WaitForOutput("navigate ");
            Assert.Contains("Update ellenőrzés kihagyva (limit vagy idő nem telt le)", kiosk.Log);
            lock (asked) Assert.Empty(asked);
        }

        [Fact]
        public void The_next_start_ends_the_leftover_helper_and_removes_its_folder()
        {
            File.Delete(manifest);
            string helperDir = Path.Combine(kiosk.DataHome, "helper");
            Directory.CreateDirectory(helperDir);
            using var helper = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "helper_pid.txt"), helper.Id.ToString());
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "helper_last_dir.txt"), helperDir);

            kiosk.Start();
            kiosk.WaitForOutput("navigate ");
            // The start must end that process, delete its folder and remove both temp files.
            Assert.True(helper.WaitForExit(5000));
            Assert.False(Directory.Exists(helperDir));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "helper_pid.txt")));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "helper_last_dir.txt")));
        }

        public void Dispose()
        {
            kiosk.Dispose();
            server.Close();
            File.Delete(manifest);
        }
    }
}
