/*
 * Starts child processes without the shell, with the working directory defaulting to the
 * executable's folder, and builds quoted command-line arguments.
 */
using System.Diagnostics;
using System.IO;

namespace JaltaRel.Connect
{
    internal static class Uruchamianie
    {
        public static Process Start(string plik, string argumenty, string folder)
        {
            var start = new ProcessStartInfo(plik, argumenty ?? "")
            {
                UseShellExecute = false,
                WorkingDirectory = folder ?? Path.GetDirectoryName(plik)
            };
            return Process.Start(start);
        }

        public static string Cudzyslow(string tekst)
        {
            string bez = (tekst ?? "").Replace("\"", "");
            int ukosniki = 0;
            // Trailing backslashes are doubled so they cannot escape the closing quote. For
            // example, a\ becomes "a\\". Embedded quotes are removed rather than escaped.
            while (ukosniki < bez.Length && bez[bez.Length - 1 - ukosniki] == '\\')
            {
                ukosniki++;
            }
            return "\"" + bez + new string('\\', ukosniki) + "\"";
        }
    }
}
