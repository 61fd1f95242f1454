// Stand-in for CoreWebView2 and its types from the Microsoft.Web.WebView2 package (the Edge
// browser engine, which these machines lack). Navigation, posted messages and printing are
// written to standard output as "navigate <url>", "post <text>" and "print ...". The page's
// side: once WebMessageReceived has a handler, each line of standard input is a message the
// page posts, in JSON (an object, or a JSON string for PostWebMessageAsString's kind).
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Control owner;
        private readonly List<string> documentScripts = new List<string>();
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs> webMessageReceived;
        private string currentUrl = "about:blank";

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived
        {
            add
            {
                bool first = webMessageReceived == null;
                webMessageReceived += value;
                if (first) new Thread(ReadPageMessages) { IsBackground = true }.Start(Console.In);
            }
            remove { webMessageReceived -= value; }
        }

        /// <summary>
        /// Here the script is only stored and runs on no page, unlike the real control, which
        /// injects it into each new document; the id returned is simply the stored count.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Empty in this stub: nothing is mapped, whereas the real control serves the files of
        /// folderPath under hostName.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
        }

        public void Navigate(string uri)
        {
            currentUrl = uri;
            Console.WriteLine("navigate " + uri);
            owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.WriteLine("post " + webMessageAsString);
        }

        /// <summary>
        /// Nothing reaches a printer: the stub writes the settings and the current page to standard
        /// output, decoding a base64 data URL to its text, and returns Succeeded, whereas the real
        /// call can report PrinterUnavailable or OtherError.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            string document = currentUrl;
            const string base64Mark = ";base64,";
            if (document.StartsWith("data:") && document.Contains(base64Mark))
                document = Encoding.UTF8.GetString(Convert.FromBase64String(document.Substring(document.IndexOf(base64Mark) + base64Mark.Length)));

            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "print printer={0} orientation={1} marginTop={2} marginBottom={3} marginLeft={4} marginRight={5}\n{6}",
                printSettings.PrinterName, printSettings.Orientation, printSettings.MarginTop, printSettings.MarginBottom,
                printSettings.MarginLeft, printSettings.MarginRight, document));
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        /// <summary>The page's side: one posted message a line of standard input, until it ends.</summary>
        private void ReadPageMessages(object input)
        {
            var reader = (TextReader)input;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                string message = line;
                try
                {
                    owner.BeginInvoke(new Action(() =>
                        webMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(currentUrl, message))));
                }
                catch (InvalidOperationException)
                {
                    return; // the window is gone
                }
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; }
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
    }

    public class CoreWebView2CreationProperties
    {
    }

    public enum CoreWebView2PrintOrientation { Portrait, Landscape }

    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }

        /// <summary>The message's text when the page posted a string; otherwise ArgumentException, as the real one.</summary>
        public string TryGetWebMessageAsString()
        {
            try
            {
                using var doc = JsonDocument.Parse(WebMessageAsJson);
                if (doc.RootElement.ValueKind == JsonValueKind.String) return doc.RootElement.GetString();
            }
            catch (JsonException) { }
            throw new ArgumentException("The message posted is not a string.");
        }
    }
}
