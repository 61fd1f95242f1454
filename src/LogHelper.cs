/*
 * Appends one timestamped line to the file at Form1.logPath, but only when isLog is true.
 */
namespace appMelbelix
{
    /// <summary>
    /// Naplózás a logs/app.log fájlba
    /// </summary>
    public static class LogHelper
    {
        public static void Write(string message, bool isLog)
        {
            if (!isLog) return;
            try
            {
                // Any failure during the append is swallowed silently.
                File.AppendAllText(Form1.logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
