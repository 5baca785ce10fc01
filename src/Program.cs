/*
 * Entry point that stores the command line, sets TLS, visual styles and exception logging, and
 * then picks a mode. Without the WebView2 runtime, an installer update run hands off to
 * Instalator.BezWebView2; any other run shows a warning and exits with 2. Otherwise --instalator
 * installs, --odinstaluj uninstalls, and any other run starts the main application. Each path
 * returns the process exit code.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace JaltaRel.Connect
{
    internal static class Program
    {
        /// <summary>
        /// Folder holding the running executable; read from Application.ExecutablePath, so it never
        /// depends on the current directory that Main later changes.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(Application.ExecutablePath);
        public static readonly string Wersja = WersjaProgramu();

        /// <summary>
        /// Returns 0.0.0 when the assembly carries no informational version attribute.
        /// </summary>
        private static string WersjaProgramu()
        {
            object[] atrybuty = Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            return atrybuty.Length > 0
                ? ((AssemblyInformationalVersionAttribute)atrybuty[0]).InformationalVersion
                : "0.0.0";
        }

        /// <summary>
        /// Set at the start of Main. Ma and Wartosc loop over it, so calling them before then
        /// throws.
        /// </summary>
        public static string[] Argumenty;

        public static bool Ma(string argument)
        {
            foreach (string item in Argumenty)
            {
                if (string.Equals(item, argument, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static string Wartosc(string nazwa)
        {
            foreach (string item in Argumenty)
            {
                if (item.StartsWith("--" + nazwa + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the two dashes, the name and the equals sign. For --x=1 with nazwa x,
                    // 1+3 = 4 characters are skipped, which leaves 1. The first match wins, and
                    // the method returns null when nothing matches.
                    return item.Substring(nazwa.Length + 3);
                }
            }

            return null;
        }

        public static bool Dev => Environment.GetEnvironmentVariable("LPC_DEV") == "1";

        [STAThread]
        private static int Main(string[] args)
        {
            Argumenty = args;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (o, e) => Dziennik.Zapisz("błąd: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (o, e) => Dziennik.Zapisz("błąd krytyczny: " + e.ExceptionObject);
            ServicePointManager.DefaultConnectionLimit = 8;

            try
            {
                // If the working directory cannot be changed, startup simply continues.
                Environment.CurrentDirectory = Path.GetTempPath();
            }
            catch
            {
            }

            try
            {
                // Installer and uninstaller runs get a taskbar identity separate from the main
                // application's.
                Win.SetCurrentProcessExplicitAppUserModelID(
                    Ma("--instalator") || Ma("--odinstaluj") ? "eu.jaltarel.connect.instalator" : "eu.jaltarel.connect");
            }
            catch
            {
            }

            if (!SilnikWebView2.Jest())
            {
                // An installer update run (--aktualizuj or --updated) shows no message box.
                // Instalator.BezWebView2 supplies the exit code instead.
                if (Ma("--instalator") && (Ma("--aktualizuj") || Ma("--updated")))
                {
                    return Instalator.BezWebView2("brak WebView2");
                }

                MessageBox.Show(
                    "JaltaRel Connect potrzebuje składnika Microsoft Edge WebView2, którego brakuje na tym komputerze.\n\n" +
                    "Uruchom instalator JaltaRel Connect jeszcze raz: sam go doinstaluje.",
                    "JaltaRel Connect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }

            // The runtime check comes first, so installing and uninstalling also need WebView2.
            if (Ma("--instalator"))
            {
                return Instalator.Uruchom("instaluj");
            }

            if (Ma("--odinstaluj"))
            {
                return Instalator.Uruchom("odinstaluj");
            }

            return Aplikacja.Uruchom();
        }
    }
}
