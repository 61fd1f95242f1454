/*
 * Starts by picking a per-user data folder (the MSIX local folder when packaged, otherwise
 * LocalApplicationData\appMelbelix) and loading or creating config.json there. It then requires a
 * successful ping, may check an update server and launch an external helper, and finally brings up
 * a visible WebView2 plus a hidden one used only for printing. Once WebView2Ready has wired the
 * message channel, CoreWebView2_WebMessageReceived routes JSON object messages by "action" (config
 * read and write, HTML printing, log deletion, closing) and plain string messages (COM port list,
 * printer list, or a ComMessage written to a serial port). The static path fields, isDebug and
 * serverVerzio are shared with the static update helpers. Update throttling state lives in
 * last_update_check.txt, which ShouldCheckUpdate reads and UpdateCheckCounter rewrites.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Windows.ApplicationModel;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace appMelbelix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Filled by HasUpdateAsync with the trimmed text of version.txt and passed to the helper
        /// by InstallUpdate, so HasUpdateAsync has to run first or an empty string is passed on.
        /// </summary>
        public static string serverVerzio = "";
        /// <summary>
        /// These paths stay empty strings until Form1_Load derives them from GetConfigPath;
        /// anything that reads them earlier sees empty values.
        /// </summary>
        public static string baseFolder = "";
        public static string logFolder = "";
        /// <summary>
        /// Set first in Form1_Load because GetConfigPath branches on it.
        /// </summary>
        public static bool isMsix = false;
        public static string logPath = "";
        /// <summary>
        /// Static copy of the config's isDebug, so the static InstallUpdate and the other helpers
        /// can read it without an instance.
        /// </summary>
        public static bool isDebug = false;

        /// <summary>
        /// Assigned in Form1_Load right after LoadConfig; the handlers and the helpers
        /// KillHelperIfRunning and CleanupHelperTemp dereference it, so they must not run before
        /// that assignment.
        /// </summary>
        private  AppConfig _config;


        /// <summary>
        /// Shown in the window title and the startup log; it is separate from the package version
        /// that GetLocalVersionOrDefault reads for update comparison.
        /// </summary>
        private string verzio = "1.0.0.0";

        /// <summary>
        /// Main configurációs útvonal 
        /// </summary>
        public string configPath = "";

        /// <summary>
        /// PTG üzenet struktúra
        /// </summary>
        public class ComMessage
        {
            /// <summary>
            /// Filled from plain-string web messages; port and baud open the SerialPort, and data
            /// is encoded as Windows-1250 before sending.
            /// </summary>
            public string port { get; set; }
            public int baud { get; set; }
            public string data { get; set; }
            /// <summary>
            /// Accepts "CR", "LF" or "CRLF"; any other value, null included, falls back to CR in
            /// SendPtgPaymentRaw.
            /// </summary>
            public string terminator { get; set; }
            public bool isBank { get; set; }
        }

        /// <summary>
        /// JSON Config file felépítése  
        /// </summary>
        public class AppConfig
        {
            /// <summary>
            /// LoadConfig appends appToken and sig query parameters to this value every time it
            /// runs, so the in-memory URL differs from the one stored in the file.
            /// </summary>
            public string htmlUrl { get; set; }         // Weboldal URL
            /// <summary>
            /// Base URL that HasUpdateAsync and InstallUpdate append "/version.txt" and
            /// "/appMelbelix.msix" to.
            /// </summary>
            public string updateUrl { get; set; }       // Update könyvtár
            /// <summary>
            /// Passed as the enable flag to LogHelper.Write; LoadConfig forces it to true when the
            /// key is absent from the file text.
            /// </summary>
            public bool isLog { get; set; } = true;     // Logolás igen/nem
            /// <summary>
            /// 0 means an update check at every start; otherwise it is the minimum number of whole
            /// days between checks in ShouldCheckUpdate.
            /// </summary>
            public int updateNap { get; set; }          // Napi frissítések száma
            public bool isDebug { get; set; }       // Debug üzemmód
        }

        /// <summary>
        /// A token titkosítása
        /// </summary>
        public static class AppBrivenoTokenHelper
        {
            /// <summary>
            /// Read from the process environment on each access; the literal fallback applies only
            /// when the variable is not set.
            /// </summary>
            private static string SharedSecret => Environment.GetEnvironmentVariable("APPMELBELIX_SHARED_SECRET") ?? "YOUR_SHARED_SECRET"; // 🔒 A kliensben egyezzen! A valódi titkot a beállítás adja, nem az exe

            /// <summary>
            /// Builds the payload "appId=appMelbelix;ts=&lt;UTC timestamp&gt;", returns its UTF-8
            /// bytes as Base64 in token, and returns the Base64 HMAC-SHA256 of those same bytes in
            /// signature. A receiver holding the same key can decode the token, recompute the HMAC
            /// and compare. Because the timestamp changes, each call gives a different pair.
            /// </summary>
            public static void GenerateSignedToken(out string token, out string signature)
            {
                string appId = "appMelbelix";
                // The "o" round-trip format of a UTC time ends in "Z", so the receiver can parse
                // it without knowing the client's time zone.
                string ts = DateTime.UtcNow.ToString("o"); // ISO timestamp

                // Tokenbe becsomagoljuk a session infót
                string payload = $"appId={appId};ts={ts}";

                var keyBytes = Encoding.UTF8.GetBytes(SharedSecret);
                var payloadBytes = Encoding.UTF8.GetBytes(payload);

                // The key is the UTF-8 bytes of the shared secret; HMACSHA256 accepts a key of any
                // length.
                using var hmac = new System.Security.Cryptography.HMACSHA256(keyBytes);
                var hashBytes = hmac.ComputeHash(payloadBytes);

                // Base64 token és aláírás
                token = Convert.ToBase64String(payloadBytes);
                // The token is the payload only Base64-encoded, so anyone holding the URL can read
                // appId and ts; the signature is what ties them to the key.
                signature = Convert.ToBase64String(hashBytes);
            }

        }


        /// <summary>
        /// Form konstruktor
        /// </summary>
        public Form1()
        {
            // Creates the controls and subscribes Load and FormClosing, so it has to run before
            // any code touches webView21 or the panels.
            InitializeComponent();
            this.LocationChanged += Form1_LocationChanged;
        }

        /// <summary>
        /// Ha a fő képernyő változik akkor az ablakot is igazítjuk
        /// </summary>
        private void Form1_LocationChanged(object sender, EventArgs e)
        {
            // Whenever the window moves, it is resized to the working area (screen minus taskbar)
            // of the monitor that holds most of it, so dragging it to another monitor makes it
            // fill that monitor.
            var screen = Screen.FromControl(this);
            this.Bounds = screen.WorkingArea;
        }

        /// <summary>
        /// Form load esemény 
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {

            // Alapértelmezett útvonal lekérése ZIP kitömörített program van
            // vagy MSIX fájlban fut
            isMsix = AppIsRunningAsMSIX();
            // GetConfigPath reads isMsix, so the line above must come first.
            baseFolder = GetConfigPath();
            logFolder = Path.Combine(baseFolder, "logs");
            // LoadConfig reads configPath, so this has to be set before the call below.
            configPath = Path.Combine(baseFolder, "config.json");
            logPath = Path.Combine(logFolder, "app.log");
            // Creating logs also creates baseFolder as its parent, which LoadConfig needs in order
            // to write a new config.json.
            Directory.CreateDirectory(logFolder);

            // LoadConfig catches its own exceptions and returns defaults, so cfg is never null
            // here, and its htmlUrl already carries the token query string.
            AppConfig cfg = LoadConfig();

            _config = cfg;
            isDebug = cfg.isDebug;

            if (isDebug)
            {
                // Debug-only dialog that shows the resolved paths and whether config.json exists
                // before startup continues.
                MessageBox.Show(
                    $"Config path: {configPath}\n" +
                    $"Log path: {logPath}\n" +
                    $"Is MSIX: {isMsix}\n" +
                    $"Base folder: {baseFolder}\n" +
                    $"Log folder: {logFolder}\n" +
                    $"Config file exists: {File.Exists(configPath)}",
                    "Debug Info",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            // The loading panel covers the WebView until WebView2Ready hides it, or until the
            // no-internet branch below does.
            panelLoading.Visible = true;
            panelLoading.BringToFront();
            LogHelper.Write("Program indult v:" + verzio,cfg.isLog);
            // Both cleanup helpers log through _config.isLog, so they must come after _config is
            // assigned above.
            KillHelperIfRunning();
            CleanupHelperTemp();
            Screen screen = Screen.FromControl(this);
            // Uses the full screen rectangle, taskbar included, while Form1_LocationChanged uses
            // the working area.
            Bounds = screen.Bounds;
            Text = "App.example v " + verzio;
            // The ping blocks the UI thread for up to 1500 ms.
            if (!CheckInternet())
            {
                MessageBox.Show(
                    "Nincs internetkapcsolat! A Program NEM működik.",
                    "Internet hiba",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // Offline branch: red background, warning label in front, loading panel hidden.
                // The return means neither WebView2 is initialised, and this method makes no
                // second attempt.
                this.BackColor = Color.Red;
                labelWarning.Text = "Nincs internetkapcsolat! A Program NEM működik.";
                labelWarning.ForeColor = Color.White;
                labelWarning.Visible = true;
                labelWarning.BringToFront();
                panelLoading.Visible = false;
                LogHelper.Write("Internet Nincs", cfg.isLog);
                return;
            }

            LogHelper.Write("Internet OK", cfg.isLog);

            // Performs the same package check that set isMsix; outside MSIX the update logic is
            // skipped entirely.
            if (!AppIsRunningAsMSIX())
            {
                LogHelper.Write("Nem MSIX környezet – frissítés letiltva", cfg.isLog);
            }
            else
            {
                // Awaiting releases the UI thread during the pause instead of blocking it.
                await Task.Delay(500);      // kis idő a rendszer felkészülésére

                    // napi limit ellenőrzése
                    if (!ShouldCheckUpdate(cfg, baseFolder))
                    {
                        LogHelper.Write("Update ellenőrzés kihagyva (limit vagy idő nem telt le)", cfg.isLog);
                    }
                    else
                    {
                        // The attempt is counted before the HTTP request, so a failed or empty
                        // request still uses up an attempt.
                        UpdateCheckCounter(baseFolder);

                        // HasUpdateAsync returns false on network or parse errors, so those cases
                        // are logged the same way as "no update".
                        if (await HasUpdateAsync(cfg))
                        {
                            DialogResult result = MessageBox.Show(     
                                "Új verzió érhető el. Telepíted most ?\n\n" +
                                "Az új funkciók csak telepítés után működnek !",
                                "Frissítés",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Information);

                            if (result == DialogResult.Yes)
                            {
                                LogHelper.Write("Felhasználó jóváhagyta a frissítést", cfg.isLog);
                                // InstallUpdate only starts the helper process; Application.Exit
                                // then closes the forms, and the return skips WebView2 setup.
                                InstallUpdate(cfg);
                                Application.Exit();
                                return;
                            }

                            if (result == DialogResult.No)
                            {
                                // _config and cfg refer to the same object here, so either flag
                                // gives the same result.
                                LogHelper.Write("Felhasználó elutasította a frissítést", _config.isLog);
                            }
                        }
                        else
                        {
                            LogHelper.Write("Nincs új frissítés", cfg.isLog);
                        }

                    }

            }
       
            if (isDebug)
            {
                LogHelper.Write("Update ellenörzés vége, WebView2 inicializálás",true);
            }


            // Subscribed before EnsureCoreWebView2Async so the completion event is not missed.
            webView21.CoreWebView2InitializationCompleted += WebView2Ready;
            // Awaited so the hidden print view below is created only after the main view's
            // environment exists.
            await webView21.EnsureCoreWebView2Async();


            // --- Invisible print WebView2 ---
            printView = new WebView2();
            // A zero-size, invisible WebView2 used only for printing; PrintHtmlWithoutNavigation
            // creates one itself only if this field is still null.
            printView.Visible = false;       // nem látszódik
            printView.Width = 0;
            printView.Height = 0;
            Controls.Add(printView);

            // A nyomtatási nézet CoreWebView2 inicializálása
            await printView.EnsureCoreWebView2Async();



        }

        /// <summary>
        /// WebView2 olvasási engedély
        /// </summary>
        private async void WebView2Ready(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {

            // The panel is hidden and "loaded" is logged before success is checked, so on failure
            // the user sees an empty WebView.
            panelLoading.Visible = false;
            LogHelper.Write("Weboldal betöltve", _config.isLog);


            // On a failed or not-yet-ready initialisation it waits 100 ms once more; if
            // CoreWebView2 is still null, no navigation happens.
            if (!e.IsSuccess || webView21.CoreWebView2 == null)
            {
                await Task.Delay(100); // rövid vár, ha még nem volt kész
                if (webView21.CoreWebView2 == null)
                    return; // most már tényleg hiba van
            }


            // Lets the browser offer to save and refill the portal's login and form fields.
            webView21.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
            webView21.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;


            if (isLocalTest)
            {
                string localPath = Path.Combine(Application.StartupPath, "wwwroot");

                if (Directory.Exists(localPath))
                {
                    webView21.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "app.local",
                        localPath,
                        CoreWebView2HostResourceAccessKind.Allow);
                }
            }
   

            webView21.CoreWebView2.Settings.IsWebMessageEnabled = true;
            // Messages from page scripts arrive in CoreWebView2_WebMessageReceived; they are only
            // processed when IsFromPortal accepts their source.
            webView21.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
          
            // Allows page scripts to reach host objects; this method adds none.
            webView21.CoreWebView2.Settings.AreHostObjectsAllowed = true;


            // Page scripts can call window.getKonyhablokkHtml() to get the inner HTML of the
            // element with id konyhablokk, or an empty string when the element is missing.
            string script = @"
                    window.getKonyhablokkHtml = function() {
                        var div = document.getElementById('konyhablokk');
                        return div ? div.innerHTML : '';
                    };
                ";
            // Registered before Navigate so the script is injected into the first document and
            // every later one, ahead of the page's own scripts.
            await webView21.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);


            if (isLocalTest)
            {
                webView21.CoreWebView2.Navigate("https://app.local/index.html");
            }
            else
            {
                // Weboldal indítása - betöltjük a config.json-ból az URL-t
                var cfg = LoadConfig();
                // Calling LoadConfig again re-reads the file and generates a fresh token and
                // timestamp instead of reusing _config.htmlUrl.
                webView21.CoreWebView2.Navigate(cfg.htmlUrl);
            }
        }

        /// <summary>
        /// Webüzenetek fogadása
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Csak a betöltött portál oldalától fogadunk üzenetet
            if (!IsFromPortal(e.Source))
            {
                // Rejected messages are logged with their source and ignored; IsFromPortal
                // compares only scheme, host and port.
                LogHelper.Write("Webüzenet elutasítva, forrás: " + e.Source, _config.isLog);
                return;
            }

            // JSON config szerkesztéshez / olvasáshoz
            string jsonString = e.WebMessageAsJson.Trim();  

             // A JSON object posted by the page starts with "{"; a posted string shows up here as
             // a quoted JSON literal, so it falls through to the string handling below.
             if (jsonString.StartsWith("{"))
             {
                // With Dictionary<string, object>, System.Text.Json stores each value as a
                // JsonElement, which is why the branches below cast to JsonElement.
                var data = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonString);
                if (data != null && data.ContainsKey("action"))
                {
                    // For a JSON string value, JsonElement.ToString gives the unquoted text, so
                    // action can be compared directly with the names below.
                    string action = data["action"].ToString();

                    // Config beolvasása
                    if (action == "getConfig")
                    {
                        // Sends the file as stored, without the token that LoadConfig adds to
                        // htmlUrl in memory.
                        string jsonConfig = File.ReadAllText(configPath,Encoding.UTF8);
                        webView21.CoreWebView2.PostWebMessageAsString(jsonConfig);
                    }

                    // Config mentése
                    else if (action == "setConfig")
                    {
                        if (data.ContainsKey("config"))
                        {
                            // The raw JSON of the "config" value is deserialised straight into
                            // AppConfig; fields it lacks take the AppConfig defaults.
                            var configElement = (JsonElement)data["config"];

                            // Deserialize közvetlenül AppConfig-ba
                            var cfg = JsonSerializer.Deserialize<AppConfig>(configElement.GetRawText());

                            // Mentés config.json-ba
                            File.WriteAllText(configPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }),Encoding.UTF8);
                            // Only the file changes; the running _config keeps its old values
                            // until LoadConfig reads the file again.
                            LogHelper.Write("Config fájl frissítve weboldalról", _config.isLog);
                            webView21.CoreWebView2.PostWebMessageAsString("{\"status\":\"ok\"}");
                        }
                        else
                        {
                            webView21.CoreWebView2.PostWebMessageAsString("{\"status\":\"error\",\"msg\":\"config missing\"}");
                        }
                    }



                    // Bizonylat nyomtatás
                    else if (action == "printHtml")
                    {
                        string html = data["html"]?.ToString();
                        string printer = data.ContainsKey("printer") ? data["printer"]?.ToString() : null;
                        // Defaults to portrait when absent; only "landscape", in any letter case,
                        // changes the orientation later.
                        string orientation = data.ContainsKey("orientation") ? data["orientation"]?.ToString() : "portrait";

                        // A margin may arrive as a number or a numeric string, e.g. 10 or "10",
                        // both giving 10; PrintHtmlWithoutNavigation treats it as millimetres.
                        int marginLeft = 0;
                        if (data.ContainsKey("marginLeft"))
                        {
                            var val = (JsonElement)data["marginLeft"];
                            marginLeft = val.ValueKind == JsonValueKind.Number
                                ? val.GetInt32()
                                : int.Parse(val.ToString());
                        }

                        int marginRight = 0;
                        if (data.ContainsKey("marginRight"))
                        {
                            var val = (JsonElement)data["marginRight"];
                            marginRight = val.ValueKind == JsonValueKind.Number
                                ? val.GetInt32()
                                : int.Parse(val.ToString());
                        }

                        // BeginInvoke queues the print on the UI thread after this handler
                        // returns; the print lock orders several queued prints.
                        this.BeginInvoke(new Action(async () =>
                        {
                            await PrintHtmlWithoutNavigation(html, printer, orientation, marginLeft, marginRight);
                        }));
                    }

                    else if (action == "deleteLog")
                    {
                        // Both log files are deleted; the LogHelper.Write that follows may create
                        // a new app.log straight away when logging is on.
                        try
                        {
                            string updateHelperLog = Path.Combine(logFolder, "updatehelper.log");
                            if (File.Exists(updateHelperLog)) File.Delete(updateHelperLog);
                            if (File.Exists(logPath)) File.Delete(logPath);

                            LogHelper.Write("Log fájlok törölve", _config.isLog);
                            webView21.CoreWebView2.PostWebMessageAsString("{\"status\":\"ok\",\"msg\":\"log_deleted\"}");
                        }
                        catch (Exception ex)
                        {
                            // The exception message is serialised as a JSON string so quotes and
                            // backslashes in it remain valid JSON.
                            webView21.CoreWebView2.PostWebMessageAsString("{\"status\":\"error\",\"msg\":" + JsonSerializer.Serialize(ex.Message) + "}");
                        }
                    }


                    // program leállítása
                    else if (action == "closeApp")
                    {
                        // Deferred with BeginInvoke so the form closes after the message handler
                        // returns; Form1_FormClosing then logs the reason.
                        this.BeginInvoke(new Action(() => this.Close()));
                    }

                }
    
                // JSON object messages end here whether or not an action matched, so they never
                // reach the serial port path.
                return;
            }




            // com port olvasás
            string msgString = e.TryGetWebMessageAsString();

            // Plain string commands are checked first; any other string is treated as ComMessage
            // JSON below.
            if (msgString == "get_com_ports")
            {
                SendComPortsToWeb();
                return;
            }

            if (msgString == "get_printers")
            {
                SendPrintersToWeb();
                return;
            }


            // A deserialisation error or a serial failure that throws surfaces as a "PTGERROR: "
            // message to the page.
            this.BeginInvoke(new Action(async () =>
            {
                try
                {
                    ComMessage msg = JsonSerializer.Deserialize<ComMessage>(msgString);
                    // Task.Run moves the blocking serial reads, up to 40 s each, off the UI
                    // thread.
                    var reply = await Task.Run(() => SendPtgPaymentRaw(msg)); // a soros port várakozása nem fagyasztja az ablakot
                    // BitConverter.ToString yields hyphen-separated hex, e.g. bytes 0x06 and 0x0D
                    // become "06-0D".
                    string replyHex = BitConverter.ToString(reply);

                    // ⬇️ Fire&Forget → nem fog kivételt dobni, ha nincs await
                    webView21.CoreWebView2.PostWebMessageAsString(replyHex);
                    // The same reply is also delivered by running script that calls
                    // window.external.notify with the "PTGVALASZ|" prefix.
                    webView21.ExecuteScriptAsync("window.external.notify('PTGVALASZ|" + replyHex + "')");
                }
                catch (Exception ex)
                {
                    webView21.CoreWebView2.PostWebMessageAsString("PTGERROR: " + ex.Message);
                }
            }));

        }

        /// <summary>
        /// Üzenet forrásának egyeztetése a portál címével (séma, host, port)
        /// </summary>
        private bool IsFromPortal(string source)
        {
            // When _config or its htmlUrl is null, TryCreate fails and every message is rejected.
            string expected = isLocalTest ? "https://app.local/" : _config?.htmlUrl;
            if (!Uri.TryCreate(source, UriKind.Absolute, out Uri src) ||
                !Uri.TryCreate(expected, UriKind.Absolute, out Uri portal))
                return false;
            return Uri.Compare(src, portal, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// One permit: PrintHtmlWithoutNavigation acquires it, and it is released in the
        /// NavigationCompleted handler, so each print waits until the previous one has been handed
        /// to the printer.
        /// </summary>
        private readonly SemaphoreSlim printLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Bizonylat nyomtatás
        /// </summary>
        private async Task PrintHtmlWithoutNavigation(string html, string printerName, string orientation, int marginLeft, int marginRight)
        {
            // The lock stays held after this method returns; only the handler's finally block
            // releases it.
            await printLock.WaitAsync(); // egyszerre egy bizonylat: a következő navigáció megvárja az előző nyomtatását

            // Covers a print request that arrives before Form1_Load has created the hidden view.
            if (printView == null)
            {
                printView = new WebView2();
                printView.Visible = false;
                printView.Width = 0;
                printView.Height = 0;
                Controls.Add(printView);

                await printView.EnsureCoreWebView2Async();
            }

            // Wraps the fragment in a full UTF-8 document; the doubled braces produce single CSS
            // braces in the interpolated string. The html text is inserted unchanged.
            string completeHtml = $@"
                                    <!DOCTYPE html>
                                    <html>
                                    <head>
                                    <meta charset='UTF-8'>
                                    <style>
                                    body {{ font-family: Arial, sans-serif; }}
                                    </style>
                                    </head>
                                    <body>
                                    {html}
                                    </body>
                                    </html>";

            // Base64 in the data URL means the markup needs no URL escaping and keeps non-ASCII
            // characters intact through UTF-8.
            string dataUrl = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(completeHtml));

            // Declared before assignment so the lambda can refer to itself and unsubscribe,
            // keeping it from firing on a later print's navigation.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationHandler = null;
            navigationHandler = async (s, args) =>
            {
                printView.CoreWebView2.NavigationCompleted -= navigationHandler;
                try
                {
                    // Gives the loaded page 200 ms to lay out before printing.
                    await Task.Delay(200);

                    var printSettings = printView.CoreWebView2.Environment.CreatePrintSettings();
                    // An empty or whitespace name leaves PrinterName null, which WebView2 treats
                    // as the default printer.
                    printSettings.PrinterName = string.IsNullOrWhiteSpace(printerName) ? null : printerName;
                    printSettings.Orientation = orientation?.ToLower() == "landscape"
                        ? CoreWebView2PrintOrientation.Landscape
                        : CoreWebView2PrintOrientation.Portrait;

                    printSettings.MarginTop = 0;
                    printSettings.MarginBottom = 0;
                    // WebView2 print margins are in inches, so millimetres are divided by 25.4;
                    // e.g. 5 mm gives about 0.197 inch.
                    printSettings.MarginLeft = marginLeft / 25.4;
                    printSettings.MarginRight = marginRight / 25.4;

                    await printView.CoreWebView2.PrintAsync(printSettings);
                }
                finally { printLock.Release(); }
            };
            // Attached before Navigate so the completion of this navigation cannot be missed.
            printView.CoreWebView2.NavigationCompleted += navigationHandler;

            printView.CoreWebView2.Navigate(dataUrl);
        }


        /// <summary>
        /// Nyugta küldése 
        /// </summary>
        public byte[] SendPtgPaymentRaw(ComMessage msg)
        {
            // Opens the port as 8 data bits, no parity, one stop bit, no handshake, with DTR and
            // RTS raised; the port is closed when the using scope ends.
            try
            {
                using var serial = new System.IO.Ports.SerialPort(
                    msg.port, msg.baud, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One)
                {
                    Handshake = System.IO.Ports.Handshake.None,
                    DtrEnable = true,
                    RtsEnable = true,
                    ReadTimeout = 40000, // 40 sec
                    WriteTimeout = 5000  // 5 sec
                };

                serial.Open();

                // Terminator byte(ok) meghatározása            
                                string terminatorStr = msg.terminator switch
                                {
                                    "CR" => "\r",     // 0x0D
                                    "LF" => "\n",     // 0x0A
                                    "CRLF" => "\r\n", // 0x0D0A
                                    _ => "\r"         // default CR
                                };

                // Terminátor hozzáfűzése az üzenethez       
                var dataBytes = System.Text.Encoding.GetEncoding("Windows-1250")
                                                    .GetBytes(msg.data + terminatorStr);

                // Kiküldés a kasszára
                serial.Write(dataBytes, 0, dataBytes.Length);

                // Válasz beolvasása
                var response = new List<byte>();
                // Reads one byte at a time until 0x0D, whatever terminator was used for sending; a
                // gap longer than ReadTimeout throws and is turned into an error reply below.
                int b;
                       do
                        {
                            b = serial.ReadByte();
                            if (b == -1) break;
                            response.Add((byte)b);
                        }
                        while (b != 0x0D);


                // The returned array includes the closing 0x0D.
                return response.ToArray();
            }
            catch (Exception ex)
            {
                // Errors come back as UTF-8 text bytes in the same array type, so the caller
                // hex-encodes them like a device reply.
                return System.Text.Encoding.UTF8.GetBytes("Hiba: " + ex.Message);
            }
        }

        /// <summary>
        /// Netes kapcsolat vizsgálata
        /// </summary>
        private bool CheckInternet()
        {
            try
            {
                // Pings the host named in APPMELBELIX_PING_HOST, or the built-in address when it
                // is unset, with a 1500 ms timeout; any exception counts as offline.
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var result = ping.Send(Environment.GetEnvironmentVariable("APPMELBELIX_PING_HOST") ?? "8.8.8.8", 1500);
                    return result.Status == System.Net.NetworkInformation.IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Elérhető kommunikációs portok beolvasása
        /// </summary>
        private void SendComPortsToWeb()
        {
            // The port names are sent as a JSON array, e.g. ["COM1","COM3"], or [] when none
            // exist.
            this.BeginInvoke(new Action(() =>
            {
                var ports = System.IO.Ports.SerialPort.GetPortNames();
                string json = JsonSerializer.Serialize(ports);
                webView21.CoreWebView2.PostWebMessageAsString(json);
            }));
        }

        /// <summary>
        /// AppConfig beolvasása
        /// </summary>
        private AppConfig LoadConfig()
        {
            // Alapértelmezett értékek
            string defaultHtmlUrl = "https://portal.example/LogInMfaH.aspx";
            // Default values used both for a newly created file and in the catch block.
            string defaultUpdateUrl = "https://update.example/install";
            bool defaultLog = true;

            // Token generálás helper
            AppBrivenoTokenHelper.GenerateSignedToken(out string token, out string sig);

            try
            {
                AppConfig cfg;

                // Missing file: defaults are written out; isDebug comes from the static field,
                // which is still false on the first call from Form1_Load.
                if (!File.Exists(configPath))
                {
                    // Ha nincs config fájl, létrehozzuk default értékekkel
                    cfg = new AppConfig
                    {
                        htmlUrl = defaultHtmlUrl,
                        isLog = defaultLog,
                        updateUrl = defaultUpdateUrl,
                        updateNap = 0,
                        isDebug = Form1.isDebug
                    };

                    string jsonNew = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
                    // The file gets the URL without the token; the token is added only to the
                    // returned object at the end.
                    File.WriteAllText(configPath, jsonNew); // BOM nélkül
                }
                else
                {
                    string jsonText = File.ReadAllText(configPath); // BOM nélkül olvas
                    // Malformed JSON throws, and a literal null makes the next line throw; both
                    // end in the catch, which returns defaults without rewriting the file.
                    cfg = JsonSerializer.Deserialize<AppConfig>(jsonText);

                    // Ha valamelyik érték hiányzik az érvényes JSON-ból, default kerül be
                    if (string.IsNullOrWhiteSpace(cfg.htmlUrl))
                        cfg.htmlUrl = defaultHtmlUrl;

                    if (string.IsNullOrWhiteSpace(cfg.updateUrl))
                        cfg.updateUrl = defaultUpdateUrl;

                    // The key is detected by a plain substring search in the file text.
                    if (!jsonText.Contains("isLog"))
                        cfg.isLog = defaultLog;
                }

                cfg.htmlUrl = AppendToken(cfg.htmlUrl, token, sig);
                return cfg;
            }
            catch
            {
                // The fallback config has isDebug false and does not touch the file on disk.
                return new AppConfig
                {
                    htmlUrl = AppendToken(defaultHtmlUrl, token, sig),
                    isLog = defaultLog,
                    updateUrl = defaultUpdateUrl,
                    updateNap = 0
                };
            }
        }

        /// <summary>
        /// Konfig fájl helyének kiderítése
        /// </summary>
        private string GetConfigPath()
        {
            string baseFolder;

            // MSIX apps use the package's per-user local data folder; the unpackaged exe uses
            // LocalApplicationData\appMelbelix.
            if (isMsix)
            {
                // MSIX környezetben a correct local folder
                baseFolder = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
            }
            else
            {
                // .exe módban AppData\Local\appMelbelix
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                baseFolder = Path.Combine(localAppData, "appMelbelix");
            }

            return baseFolder;
        }


        /// <summary>
        /// MSIX telepítés vizsgálata
        /// </summary>
        private bool AppIsRunningAsMSIX()
        {
            try
            {
                // Package.Current throws when the process has no package identity, so reaching the
                // return means the app runs as MSIX.
                var pkg = Windows.ApplicationModel.Package.Current;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Alap url-hez biztonságosan hozzáadjuk a query stringet
        /// </summary>
        private string AppendToken(string url, string token, string sig)
        {
            string separator = url.Contains("?") ? "&" : "?";
            return url + separator + "appToken=" + Uri.EscapeDataString(token) + "&sig=" + Uri.EscapeDataString(sig);
        }

        /// <summary>
        /// elérhető nyomtatók visszaküldése 
        /// </summary>
        private void SendPrintersToWeb()
        {
            List<string> allowedPrinters = new List<string>();

            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                // Printers are filtered by their port name from the registry; an unknown printer
                // gives "", which passes every test and is kept.
                string port = GetPrinterPort(printer).ToUpper();

                // Example: port "WSD-1234" or "PORTPROMPT:" is dropped, while "USB001" or "LPT1:"
                // is kept.
                if (!port.StartsWith("WSD") &&
                    !port.StartsWith("PORTPROMPT") &&
                    !port.StartsWith("FILE") &&
                    !port.Contains("XPS") &&
                    !port.Contains("PDF") &&
                    !port.Contains("FAX") &&
                    !port.Contains("ONENOTE"))
                {
                    allowedPrinters.Add(printer);
                }
            }

            string json = JsonSerializer.Serialize(allowedPrinters);
            webView21.CoreWebView2.PostWebMessageAsString(json);
        }

        /// <summary>
        /// Windows registry beolvasása nyomtató port kiderítés
        /// </summary>
        private string GetPrinterPort(string printerName)
        {
            try
            {
                // Looks up the printer's subkey under HKLM Print\Printers, matching names without
                // regard to case, and returns its Port value; any error gives "".
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Print\Printers"))

                {
                    if (key == null) return "";

                    foreach (string printer in key.GetSubKeyNames())
                    {
                        if (string.Equals(printer, printerName, StringComparison.OrdinalIgnoreCase))
                        {
                            using (RegistryKey subKey = key.OpenSubKey(printer))
                            {
                                return subKey?.GetValue("Port")?.ToString() ?? "";
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }


        /////////////////// UPDATE FUNKCIÓK ////////////////

        /// <summary>
        /// Msix telepítés verzió lekérdezése
        /// </summary>
        private string GetLocalVersion()
        {
            // Package.Current throws outside MSIX; GetLocalVersionOrDefault wraps the same read
            // with a fallback.
            var v = Package.Current.Id.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
        }

        /// <summary>
        /// Update verzió ellenörzése
        /// </summary>
        public static async Task<bool> HasUpdateAsync(AppConfig cfg)
        {         
            try
            {
                string versionInfoUrl = cfg.updateUrl + "/version.txt";
                Version local = GetLocalVersionOrDefault();

                using (HttpClient http = new HttpClient())
                {
                  // The static field is set from the raw text even when it does not parse as a
                  // version.
                  serverVerzio = (await http.GetStringAsync(versionInfoUrl)).Trim();

                    if (Version.TryParse(serverVerzio, out Version serverVersion))
                    {
                        if (serverVersion > local)
                        {
                            LogHelper.Write($"Frissítés elérhető: {local} → {serverVersion}", cfg.isLog);
                        }
                        return serverVersion > local;
                    }
                    return false;
                }
            }
            catch {
                // Any network or HTTP failure gives false, so the caller treats it as no update.
                return false;
            }

        }

        /// <summary>
        /// HELPER elindítása
        /// </summary>
        public static void InstallUpdate(AppConfig cfg)
        {
            LogHelper.Write("StartInstallUpdate", cfg.isLog);
            // URL-ek, amik a config fájlból jöttek
            string msixUrl = cfg.updateUrl + "/appMelbelix.msix"; // MSIX fájl URL

            // Temp mappa, ahová a helpert kicsomagoljuk (írási jog mindenkinél van)
            string tempHelperDir = Path.Combine(Path.GetTempPath(), "UpdateHelperStandalone");
            LogHelper.Write("tempHelperDir:" + tempHelperDir, cfg.isLog);

            // The helper files are copied into the user's temp folder so the helper runs from a
            // copy outside the application folder.
            Directory.CreateDirectory(tempHelperDir);

            // Standalone helper helye az exe melletti mappában
            string localHelperDir = Path.Combine(AppContext.BaseDirectory, "UpdateHelperStandalone");

            // Másoljuk ki a temp mappába használat előtt


            foreach (string file in Directory.GetFiles(localHelperDir))
            {
                // Only top-level files are copied, and File.Create overwrites copies left by
                // earlier runs.
                string destFile = Path.Combine(tempHelperDir, Path.GetFileName(file));

                using (var inStream = File.OpenRead(file))
                using (var outStream = File.Create(destFile))
                    inStream.CopyTo(outStream);
                if (isDebug) {
                    LogHelper.Write("Másolva ide: " + destFile,cfg.isLog);
                }

            }

            // Helper exe eleresi utja temp mappa
            string helperExe = Path.Combine(tempHelperDir, "UpdateHelperStandalone.exe");
            // Eleresi ut melyikböl indult az összefutó kliensprogram
            string appExePath = Process.GetCurrentProcess().MainModule.FileName;

            // In debug mode the resolved paths are logged and shown in a dialog before the helper
            // starts.
            if (isDebug)
            {
                LogHelper.Write("helperExe:" + helperExe + "\n" + "appExePath:" + appExePath,true);
                MessageBox.Show("helperExe:\n" + helperExe + "\n\nappExePath:\n" + appExePath,"Debug",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }


            // UseShellExecute false lets CreateNoWindow take effect, so the helper starts without
            // a console window.
            var startInfo = new ProcessStartInfo
            {
                FileName = helperExe,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Argument order: MSIX URL, isLog, server version, current exe path, isDebug, each
            // quoted; the bools become "True" or "False".
            startInfo.Arguments = $"\"{msixUrl}\" \"{cfg.isLog}\" \"{serverVerzio}\" \"{appExePath}\" \"{cfg.isDebug}\"";
            // Not waited on; the caller exits right after it returns.
            Process.Start(startInfo);
        }


        /// <summary>
        /// MainForm bezárása
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {

            // ⬅️ Itt íródik be a logba, hogy bezárt-e a főform
            LogHelper.Write($"Form1 bezárva. Ok: {e.CloseReason}", _config.isLog);
        }

        /// <summary>
        /// Helper pid állomány ellenörzése 
        /// </summary>
        private void KillHelperIfRunning()
        {
            // Looks for a process id stored in helper_pid.txt in the user's temp folder.
            string pidFile = Path.Combine(Path.GetTempPath(), "helper_pid.txt");
            LogHelper.Write("KillHelperIfRunning: keresés " + pidFile, _config.isLog);

            if (!File.Exists(pidFile))
            {
               
                return;
            }

            // Content that does not parse skips the kill, but the file is still deleted below.
            if (int.TryParse(File.ReadAllText(pidFile), out int pid))
            {
                try
                {
                    // GetProcessById throws when no process has that id, and the empty catch
                    // absorbs it.
                    Process helper = Process.GetProcessById(pid);
                    helper.Kill(); // vagy CloseMainWindow()
                }
                catch { }
            }

            // Pid fájl törlése
            try { File.Delete(pidFile); } catch { }
        }

        /// <summary>
        /// Helper temp fájl törlése
        /// </summary>
        private void CleanupHelperTemp()
        {
            // helper_last_dir.txt holds a directory path; that directory and the file itself are
            // removed.
            string lastDirFile = Path.Combine(Path.GetTempPath(), "helper_last_dir.txt");
            LogHelper.Write("CleanupHelperTemp: keresés " + lastDirFile, _config.isLog);

            if (!File.Exists(lastDirFile))
            {
                if (isDebug) { 
                    LogHelper.Write("helper_last_dir.txt nem létezik nincs mit törölni ", _config.isLog);
                }
                return;
            }
                

            // The file text is used as the path unchanged, with no trimming.
            string helperDir = File.ReadAllText(lastDirFile);
            try
            {
                // Recursive delete; failures such as files still in use are ignored.
                if (Directory.Exists(helperDir))
                    Directory.Delete(helperDir, true); // rekurzívan törli
            }
            catch { }

            // Opcionális: last_dir fájl is törlése
            try { File.Delete(lastDirFile); } catch { }
        }

        /// <summary>
        /// Update kinyerése config-ból és update ellenőrzés
        /// </summary>
        private bool ShouldCheckUpdate(AppConfig cfg, string baseFolder)
        {

            if (isDebug) {
                LogHelper.Write("ShouldCheckUpdate baseFolder:" + baseFolder,true);
            }

            // ha updateNap = 0 → mindig ellenőriz
            if (cfg.updateNap == 0)
            {
                if (isDebug)
                {
                    LogHelper.Write("updateNap=0, mindig ellenőriz",true);
                }
                return true;
            }

            // The counter file holds two lines: a date and the number of checks on that date.
            string counterFile = Path.Combine(baseFolder.Trim(), "last_update_check.txt");

            if (!File.Exists(counterFile))
            {
                if (isDebug)
                {
                    LogHelper.Write("last_update_check.txt:" + counterFile,true);
                }
                LogHelper.Write("last_update_check.txt nem létezik, ellenőriz",true);
                return true;
            }

            var lines = File.ReadAllLines(counterFile);
            // A file with fewer than two lines counts as no history, and the check runs.
            if (lines.Length < 2)
            {
                if (isDebug)
                {
                    LogHelper.Write("last_update_check.txt lines.Length < 2", true);
                }
                return true;
            }

            // DateTime.Parse and int.Parse throw on malformed lines; nothing in this method
            // catches that.
            DateTime lastTime = DateTime.Parse(lines[0]);
            int count = int.Parse(lines[1]);
            // Both values are midnight dates, so the difference is whole days.
            DateTime now = DateTime.Today; // csak dátum, ne idő

            // napi limit ellenőrzése
            if (lastTime.Date != now)
            {
                if (isDebug)
                {
                    LogHelper.Write("Utolsó ellenőrzés nem ma volt, újra lehet ellenőrizni", true);
                }
                // más nap volt, újra lehet ellenőrizni
                if (count >= 4)
                {
                    if (isDebug)
                    {
                        LogHelper.Write("Ma már " + count.ToString() + " próbálkozás volt, nem ellenőriz",true);
                    }
                    return false; // lemondunk erről a napról
                }
                // Example: last check 3 days ago with count 1 and updateNap 2 gives 3 >= 2, so the
                // check runs; with updateNap 5 it is skipped.
                return (now - lastTime).TotalDays >= cfg.updateNap; // letelt az updateNap?
            }

            // ugyanarról a napról van szó
            if (count >= 4)
            {
                if (isDebug)
                {
                    LogHelper.Write("Ma már " + count.ToString() + " próbálkozás volt, nem ellenőriz",true);
                }
                // Same day: with any updateNap of 1 or more, 0 elapsed days is below the limit, so
                // the next test returns false even when count is under 4.
                return false; // ma 3-szor már kérde a frissítéseket
            }

            // updateNap letelt?
            if ((now - lastTime).TotalDays < cfg.updateNap)
            {
                
                if (isDebug)
                {
                    LogHelper.Write($"Még nem telt le {cfg.updateNap} nap az utolsó ellenőrzés óta, nem ellenőriz",true);
                }
                return false; 
            }

            if (isDebug)
            {
                LogHelper.Write("Ellenőrzés szükséges", _config.isLog);
            }
            return true;
        }

        /// <summary>
        /// Update ellenörzés napi számolása
        /// </summary>
        private void UpdateCheckCounter(string baseFolder)
        {
            if (isDebug)
            {
                LogHelper.Write("UpdateCheckCounter baseFolder:" + baseFolder, true);
            }
            // Trimmed so a path with stray spaces still names the same file that ShouldCheckUpdate
            // reads.
            baseFolder = baseFolder.Trim();
            string counterFile = Path.Combine(baseFolder, "last_update_check.txt");
            if (isDebug)
            {
                LogHelper.Write("last_update_check:" + counterFile, true);
            }
            // Example traces: no file writes today,1; "today,1" becomes today,2; an earlier date
            // with count 2 becomes today,1.
            DateTime now = DateTime.Today;
            int count = 1;

            if (File.Exists(counterFile))
            {
                var lines = File.ReadAllLines(counterFile);
                if (lines.Length >= 2)
                {
                    DateTime last = DateTime.Parse(lines[0]);
                    int lastCount = int.Parse(lines[1]);

                    

                    // Once the stored count reaches 3, it starts again at 1 with today's date,
                    // whatever date was stored.
                    if (lastCount >= 3)
                    {
                        LogHelper.Write("Utolsó ellenőrzés dátuma: " + last.ToString(), true);
                        LogHelper.Write("Utolsó ellenőrzés próbálkozás száma: " + lastCount.ToString(), true);
                        count = 1;
                        File.WriteAllLines(counterFile, new string[] { now.ToString("yyyy-MM-dd"), count.ToString() });
                        return;
                    }
                    else {
                        count = last.Date == now ? lastCount + 1 : 1;
                        File.WriteAllLines(counterFile, new string[] { now.ToString("yyyy-MM-dd"), count.ToString() });
                        return;


                    }
                    
                }
            }
            File.WriteAllLines(counterFile, new string[] { now.ToString("yyyy-MM-dd"), count.ToString() });
        }


        /// <summary>
        /// MSIX telepítő Package infó olvasása, hogy frissítésnél 
        /// meg tudjuk mondani, hogy volt-e változás
        /// </summary>  
        private static Version GetLocalVersionOrDefault()
        {
            // Ha MSIX fut → packageVersion alapján
            try
            {
                var ver = Windows.ApplicationModel.Package.Current.Id.Version;
                return new Version(ver.Major, ver.Minor, ver.Build, ver.Revision);
            }
            catch
            {
                return new Version("1.0.0.0");
            }
        }

    }
}
