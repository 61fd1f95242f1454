/*
 * Drives the portal's JSON messages through a running program and checks the replies it posts, the
 * files it rewrites or deletes, its log and what it prints. Each test starts the program with
 * Config as config.json in its plain-start folder. Kiosk.Ask posts one message and returns the
 * next line that is posted back. The last test moves the page to another origin and expects its
 * message to be refused.
 */
using System.Text;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;

namespace appMelbelix.Tests
{
    public class PortalMessageTests
    {
        /// <summary>
        /// isLog is true so that tests can wait for log lines, and messages posted while the page
        /// sits at htmlUrl are answered.
        /// </summary>
        private const string Config = "{\"htmlUrl\":\"http://127.0.0.1:8090/portal.aspx\",\"updateUrl\":\"http://127.0.0.1:8091\",\"isLog\":true}";

        private static string ConfigPath(Kiosk kiosk) => Path.Combine(kiosk.ExeFolder, "config.json");

        [Fact]
        public void GetConfig_posts_the_config_file()
        {
            using var kiosk = Kiosk.StartPortal(Config);
            Assert.Equal(Config, kiosk.Ask("{\"action\":\"getConfig\"}"));
        }

        [Fact]
        public void SetConfig_rewrites_the_config_file_and_refuses_a_message_without_config()
        {
            using var kiosk = Kiosk.StartPortal(Config);
            // A setConfig that carries no config object must leave the file exactly as it was.
            Assert.Equal("{\"status\":\"error\",\"msg\":\"config missing\"}", kiosk.Ask("{\"action\":\"setConfig\"}"));
            Assert.Equal(Config, File.ReadAllText(ConfigPath(kiosk)));

            // The saved file is written with a space after each colon, so the checks below look
            // for the spaced "key": value form; updateNap and isDebug come in as new keys.
            Assert.Equal("{\"status\":\"ok\"}",
                kiosk.Ask("{\"action\":\"setConfig\",\"config\":{\"htmlUrl\":\"http://127.0.0.1:8092/uj.aspx\",\"updateUrl\":\"http://127.0.0.1:8091\",\"isLog\":false,\"updateNap\":2,\"isDebug\":false}}"));
            string saved = File.ReadAllText(ConfigPath(kiosk));
            Assert.Contains("\"htmlUrl\": \"http://127.0.0.1:8092/uj.aspx\"", saved);
            Assert.Contains("\"isLog\": false", saved);
            Assert.Contains("\"updateNap\": 2", saved);
        }

        [Fact]
        public void DeleteLog_removes_both_logs()
        {
            using var kiosk = Kiosk.StartPortal(Config);
            // A helper log is planted in the same log folder, and the test waits for the
            // page-loaded line so that deleteLog runs after the start-up logging.
            string helperLog = Path.Combine(Form1.logFolder, "updatehelper.log");
            File.WriteAllText(helperLog, "helper");
            kiosk.WaitForLog("Weboldal betöltve");

            Assert.Equal("{\"status\":\"ok\",\"msg\":\"log_deleted\"}", kiosk.Ask("{\"action\":\"deleteLog\"}"));
            Assert.False(File.Exists(helperLog));
            // After the deletion the app log holds only the line that records the deletion itself.
            string[] lines = File.ReadAllLines(Form1.logPath);
            Assert.Single(lines);
            Assert.EndsWith("Log fájlok törölve", lines[0]);
        }

        [Fact]
        public void CloseApp_closes_the_window_and_logs_it()
        {
            using var kiosk = Kiosk.StartPortal(Config);
            kiosk.Post("{\"action\":\"closeApp\"}");
            Assert.True(kiosk.Exited());
            Assert.Contains("Form1 bezárva. Ok: ", File.ReadAllLines(Form1.logPath).Last());
        }

        [Fact]
        public void Get_printers_lists_the_print_systems_printers_less_file_ports()
        {
            const string key = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
            // Pult is added under the printers key with port FILE:, and the expected list leaves
            // it out and shows only Konyha; finally removes the key again for the other tests.
            using (var pult = Registry.LocalMachine.CreateSubKey(key + @"\Pult")) pult.SetValue("Port", "FILE:");
            try
            {
                using var kiosk = Kiosk.StartPortal(Config);
                Assert.Equal("[\"Konyha\"]", kiosk.Ask("\"get_printers\""));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key + @"\Pult");
            }
        }

        [Fact]
        public void PrintHtml_prints_the_wrapped_receipt_on_the_given_printer_each_receipt_once()
        {
            using var kiosk = Kiosk.StartPortal(Config);
            // Two receipts are posted back to back. Margins arrive in millimetres and are printed
            // in inches, so 127 becomes 5 and the string "254" becomes 10, while unset margins
            // stay 0.
            kiosk.Post("{\"action\":\"printHtml\",\"html\":\"<b>Gulyás 2x</b>\",\"printer\":\"Konyha\",\"orientation\":\"landscape\",\"marginLeft\":127,\"marginRight\":\"254\"}");
            kiosk.Post("{\"action\":\"printHtml\",\"html\":\"<i>Pult blokk</i>\",\"printer\":\"Pult\"}");

            string output = kiosk.WaitForOutput("print printer=Pult");
            // The receipt is navigated to as a base64 data URL, and decoding it gives the wrapped
            // page that the Konyha print line must carry.
            string wrapped = Encoding.UTF8.GetString(Convert.FromBase64String(
                output.Split('\n').First(l => l.StartsWith("navigate data:text/html;charset=utf-8;base64,")).Split(',')[1].Trim()));
            Assert.Contains("<body>", wrapped);
            Assert.Contains("<b>Gulyás 2x</b>", wrapped);
            Assert.Contains("print printer=Konyha orientation=Landscape marginTop=0 marginBottom=0 marginLeft=5 marginRight=10\n" + wrapped, output);
            // The text after the Pult print line must hold the second receipt, so the two jobs are
            // neither merged nor swapped.
            Assert.Contains("<i>Pult blokk</i>", output.Substring(output.IndexOf("print printer=Pult")));
        }

        [Fact]
        public void A_message_from_another_origin_is_refused()
        {
            using var kiosk = Kiosk.StartPortal(Config);
            // The control is found by its designer name, and the navigation runs on the UI thread
            // so that the next message reports the foreign page as its source.
            var page = (WebView2)kiosk.Form.Controls["webView21"];
            kiosk.Form.Invoke(new Action(() => page.CoreWebView2.Navigate("http://127.0.0.1:8093/idegen.html")));

            kiosk.Post("{\"action\":\"getConfig\"}");
            kiosk.WaitForLog("Webüzenet elutasítva, forrás: http://127.0.0.1:8093/idegen.html");
            // No reply at all may be posted to the foreign page.
            Assert.DoesNotContain("post ", kiosk.Output);
        }
    }
}
