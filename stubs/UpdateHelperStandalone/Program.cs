// Stand-in for the update helper, the program that downloads the new MSIX package and installs
// it; installing an MSIX needs Windows, which these machines lack. It leaves its process id and
// its folder in the temp folder for appMelbelix's next start, downloads the MSIX into its own
// folder, logs its arguments and each step to updatehelper.log there, and stops before installing.
// Arguments: MSIX URL, isLog, server version, appMelbelix's path, isDebug.
using System.Diagnostics;
using System.Net;

namespace UpdateHelperStandalone
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string ownDir = AppContext.BaseDirectory;
            string logPath = Path.Combine(ownDir, "updatehelper.log");
            void Log(string message) => File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);

            File.WriteAllText(Path.Combine(Path.GetTempPath(), "helper_pid.txt"), Process.GetCurrentProcess().Id.ToString());
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "helper_last_dir.txt"), ownDir);
            Log("Argumentumok: " + string.Join(" | ", args));
            if (args.Length < 5)
            {
                Log("Hiba: öt argumentum kell");
                return 1;
            }

            string msixUrl = args[0];
            string msixPath = Path.Combine(ownDir, Path.GetFileName(new Uri(msixUrl).LocalPath));
            try
            {
                using (var web = new WebClient()) web.DownloadFile(msixUrl, msixPath);
                Log("Letöltve: " + msixUrl + " → " + msixPath);
            }
            catch (Exception ex)
            {
                Log("Letöltési hiba: " + ex.Message);
                return 1;
            }

            Log("Telepítés kihagyva: az MSIX telepítése Windowst igényel");
            return 0;
        }
    }
}
