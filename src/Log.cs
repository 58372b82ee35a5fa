namespace TelemedicineDicomListener
{
    /// <summary>
    /// The program's own log: one file a day in the logs folder, each line stamped with the time.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        public static void WriteLineWithDate(string text)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}";
            Console.WriteLine(line);
            lock (Sync)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Program.LogsDirectoryInfo.FullName, $"log-{DateTime.Now:yyyyMMdd}.txt"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
