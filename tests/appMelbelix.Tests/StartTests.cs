/*
 * Checks three start-up cases: opening the portal with a signed token, writing a default
 * config.json on the first start, and showing a red warning window with no portal when no internet
 * is found. Each test drives the program through Kiosk and reads its standard output and log.
 */
using System.Security.Cryptography;
using System.Text;

namespace appMelbelix.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_opens_the_portal_with_a_signed_token()
        {
            using var kiosk = new Kiosk();
            // The shared secret comes from the environment and is the key that must sign the
            // token's payload.
            Environment.SetEnvironmentVariable("APPMELBELIX_SHARED_SECRET", "teszt-titok");
            kiosk.WriteConfig(kiosk.ExeFolder, "{\"htmlUrl\":\"http://127.0.0.1:8090/portal.aspx\",\"isLog\":true}");
            kiosk.Start();

            string output = kiosk.WaitForOutput("navigate ");
            string url = output.Split('\n').First(l => l.StartsWith("navigate ")).Substring("navigate ".Length).Trim();
            Assert.StartsWith("http://127.0.0.1:8090/portal.aspx?appToken=", url);
            // The query is split into unescaped name/value pairs. appToken is the base64 of a text
            // payload such as appId=appMelbelix;ts=..., and sig must equal the base64 HMAC-SHA256
            // of those same payload bytes under the secret.
            var query = url.Substring(url.IndexOf('?') + 1).Split('&').Select(p => p.Split('='))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            byte[] payload = Convert.FromBase64String(query["appToken"]);
            Assert.StartsWith("appId=appMelbelix;ts=", Encoding.UTF8.GetString(payload));
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("teszt-titok"));
            Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(payload)), query["sig"]);

            string log = kiosk.WaitForLog("Weboldal betöltve");
            Assert.Contains("Program indult v:1.0.0.0", log);
            Assert.Contains("Internet OK", log);
            // Control properties are read through Invoke because the window lives on Kiosk's UI
            // thread.
            Assert.False((bool)kiosk.Form.Invoke(new Func<bool>(() => kiosk.Form.Controls["panelLoading"].Visible)));
        }

        [Fact]
        public void First_start_writes_the_default_config()
        {
            using var kiosk = new Kiosk();
            // No config folder exists beforehand, so whatever config gets written must be the
            // defaults.
            Assert.False(Directory.Exists(kiosk.ExeFolder));
            kiosk.Start();
            kiosk.WaitForOutput("navigate ");

            string config = File.ReadAllText(Path.Combine(kiosk.ExeFolder, "config.json"));
            Assert.Contains("\"htmlUrl\": \"https://portal.example/LogInMfaH.aspx\"", config);
            Assert.Contains("\"updateUrl\": \"https://update.example/install\"", config);
            Assert.Contains("\"isLog\": true", config);
            Assert.Contains("\"updateNap\": 0", config);
        }

        [Fact]
        public void Without_internet_the_window_turns_red_and_no_portal_opens()
        {
            // the kernel refuses a ping to the broadcast address, so nothing leaves this machine
            using var kiosk = new Kiosk(pingHost: "255.255.255.255");
            kiosk.Start();
            // The start shows a message box, and the test answers it with OK before it checks the
            // log.
            kiosk.Press("OK");

            kiosk.WaitForLog("Internet Nincs");
            var form = kiosk.Form;
            Assert.True((bool)form.Invoke(new Func<bool>(() => form.BackColor == System.Drawing.Color.Red && form.Controls["labelWarning"].Visible)));
            // The short pause gives a late navigation time to show up before the test asserts that
            // none happened.
            Thread.Sleep(500);
            Assert.DoesNotContain("navigate ", kiosk.Output);
        }
    }
}
