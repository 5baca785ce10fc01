/*
 * Appends UTC-timestamped lines to a log file in the temp folder, serializing writes through one
 * lock and swallowing any write failure, so logging never throws to its callers.
 */
using System;
using System.IO;

namespace JaltaRel.Connect
{
    internal static class Dziennik
    {
        private static readonly object zamek = new object();
        public static string Plik = Path.Combine(Path.GetTempPath(), "jaltarel-connect-app.log");

        public static void Zapisz(string tekst)
        {
            try
            {
                lock (zamek)
                {
                    File.AppendAllText(Plik, "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "] " + tekst + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
