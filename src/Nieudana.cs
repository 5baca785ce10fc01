/*
 * Records a failed update for one version in a three-line file holding the version, a round-trip
 * UTC timestamp and the reason, and answers whether that same version failed within the last
 * GODZIN hours. Zapisz overwrites the file and Usun deletes it. Every operation swallows I/O
 * errors, so a missing or unreadable file means no recent failure.
 */
using System;
using System.Globalization;
using System.IO;

namespace JaltaRel.Connect
{
    internal static class Nieudana
    {
        public const int GODZIN = 6;

        private static string Plik
        {
            get
            {
                string dane = Environment.GetEnvironmentVariable("LPC_DANE");
                // The folder is the lokalne subfolder of LPC_DANE when that variable is set, and
                // otherwise the local application data folder.
                string lokalny = !string.IsNullOrEmpty(dane)
                    ? Path.Combine(dane, "lokalne")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaltaRel Connect");
                return Path.Combine(lokalny, "aktualizacja-nieudana.txt");
            }
        }

        public static void Zapisz(string wersja, string powod)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Plik));
                File.WriteAllText(Plik, wersja + "\n" + DateTime.UtcNow.ToString("o") + "\n" + (powod ?? "").Replace("\n", " ") + "\n");
            }
            catch
            {
            }
        }

        public static void Usun()
        {
            try
            {
                File.Delete(Plik);
            }
            catch
            {
            }
        }

        public static bool Niedawno(string wersja)
        {
            try
            {
                string[] linie = File.ReadAllLines(Plik);
                DateTime zapisano;
                // A record written two hours ago for the same version returns true. A different
                // version, fewer than two lines, or an age of six hours or more returns false.
                return linie.Length >= 2 && linie[0].Trim() == wersja
                    && DateTime.TryParse(linie[1].Trim(), null, DateTimeStyles.RoundtripKind, out zapisano)
                    && DateTime.UtcNow - zapisano.ToUniversalTime() < TimeSpan.FromHours(GODZIN);
            }
            catch
            {
                return false;
            }
        }
    }
}
