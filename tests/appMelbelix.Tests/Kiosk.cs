// Test helper: starts the program through its own entry point (Program.Main → Form1) on the
// tests' UI thread, with its folder under a temporary XDG_DATA_HOME; the page's messages go
// in on standard input and what the program writes to standard output is collected.
using System.Collections.Concurrent;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace appMelbelix.Tests
{
    public sealed class Kiosk : IDisposable
    {
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "appMelbelix.Tests", Guid.NewGuid().ToString("N"));
        public Form1 Form { get; private set; }

        private readonly StringBuilder output = new StringBuilder();
        private TextWriter writer;
        private readonly PageInput page = new PageInput();
        private readonly TextWriter savedOut = Console.Out;
        private readonly TextReader savedIn = Console.In;
        private readonly ManualResetEvent exited = new ManualResetEvent(false);

        // One UI thread runs every start in turn: Mono's WinForms keeps its synchronization
        // context on the first thread that ran a window, as a program has only one.
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static Kiosk()
        {
            var ui = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
        }

        /// <summary>Folder of a plain (not MSIX) start, where config.json is looked for.</summary>
        public string ExeFolder => Path.Combine(DataHome, "appMelbelix");

        public Kiosk(string pingHost = "127.0.0.1")
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Environment.SetEnvironmentVariable("APPMELBELIX_PING_HOST", pingHost);
        }

        public void WriteConfig(string folder, string json)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "config.json"), json);
        }

        public void Start()
        {
            Console.SetOut(writer = TextWriter.Synchronized(new StringWriter(output)));
            Console.SetIn(page);
            uiWork.Add(() =>
            {
                try { typeof(Form1).Assembly.EntryPoint.Invoke(null, null); }
                finally { exited.Set(); }
            });
            Until(() => (Form = Application.OpenForms.OfType<Form1>().FirstOrDefault()) != null, "the window");
        }

        /// <summary>A plain start, with this config.json when given, until the portal is opened.</summary>
        public static Kiosk StartPortal(string config = null)
        {
            var kiosk = new Kiosk();
            if (config != null) kiosk.WriteConfig(kiosk.ExeFolder, config);
            kiosk.Start();
            kiosk.WaitForOutput("navigate ");
            return kiosk;
        }

        public string Output { get { lock (writer) return output.ToString(); } }
        /// <summary>The program's log, read without barring its appends: a write that Mono finds
        /// barred is a sharing violation, which LogHelper drops.</summary>
        public string Log
        {
            get
            {
                if (!File.Exists(Form1.logPath)) return "";
                using var reader = new StreamReader(new FileStream(Form1.logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                return reader.ReadToEnd();
            }
        }

        /// <summary>A message the page posts, in JSON.</summary>
        public void Post(string json) => page.Lines.Add(json);

        /// <summary>Posts a message and gives the line that the program posts back.</summary>
        public string Ask(string json)
        {
            int from = Output.Length;
            Post(json);
            Until(() => Output.IndexOf("post ", from) >= 0, "the answer to " + json);
            string text = Output;
            return text.Substring(text.IndexOf("post ", from) + "post ".Length).Split('\n')[0].Trim();
        }

        public string WaitForOutput(string text, int seconds = 15)
        {
            Until(() => Output.Contains(text), "output " + text, seconds);
            return Output;
        }

        public string WaitForLog(string text, int seconds = 15)
        {
            Until(() => Log.Contains(text), "log " + text, seconds);
            return Log;
        }

        /// <summary>Presses a button of the open message box, as a user would, once the box is shown
        /// (PerformClick passes over a button that can't be selected yet).</summary>
        public void Press(string buttonText)
        {
            Button button = null;
            Until(() => (button = Application.OpenForms.OfType<Form>().Where(f => !(f is Form1))
                .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == buttonText && b.CanSelect)) != null,
                "message box button " + buttonText);
            button.Invoke(new Action(button.PerformClick));
        }

        /// <summary>Waits for the program to end by itself.</summary>
        public bool Exited(int seconds = 15) => exited.WaitOne(seconds * 1000);

        public static void Until(Func<bool> condition, string what, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("waited in vain for " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            page.Lines.CompleteAdding();
            if (Form != null && !exited.WaitOne(0))
            {
                try { Form.BeginInvoke(new Action(Form.Close)); } catch (InvalidOperationException) { }
                exited.WaitOne(10000);
            }
            Console.SetOut(savedOut);
            Console.SetIn(savedIn);
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        }

        /// <summary>Standard input of the page's messages, one a line.</summary>
        private sealed class PageInput : TextReader
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public override string ReadLine() => Lines.TryTake(out string line, Timeout.Infinite) ? line : null;
        }
    }
}
