/*
 * Installs the program by copying the folder the running executable sits in into a per-user target
 * folder, or uninstalls it, while an HTML window reports progress and sends requests through
 * Obsluga. Przygotuj fills the static paths and flags that every other method reads, so it must
 * run first; Uruchom and BezWebView2 both call it. Installing copies into a sibling ".nowy"
 * folder, closes running copies, swaps folders through ".stary", then creates shortcuts, removes
 * older entries and writes the uninstall registry key. When an update fails, PrzywrocPoprzednia
 * starts the already installed version instead. A "cel" value redirects everything into a test
 * folder and skips all registry work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JaltaRel.Connect
{
    // Instaluje (z folderu, w którym stoi) albo odinstalowuje JaltaRel Connect w profilu
    // użytkownika; postęp pokazuje okno instalatora.
    internal static class Instalator
    {
        private const string NAZWA = "JaltaRel Connect";
        private const string KLUCZ = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JaltaRel Connect";
        private const string AUMID = "eu.jaltarel.connect";

        /// <summary>
        /// Shared state, set once by Przygotuj; a non-null TEST_CEL, taken from the "cel" value,
        /// switches every path to test mode.
        /// </summary>
        private static string tryb, TEST_CEL;
        /// <summary>
        /// URUCHOM_PO is only passed on to the window through "instalator:stan"; the window decides
        /// what to do with it.
        /// </summary>
        private static bool ZE_STAREJ, AKTUALIZACJA, URUCHOM_PO;
        private static string CEL, EXE, ZRODLO;
        private static string SkrotyStart, SkrotyPulpit;
        private static Okno okno;
        /// <summary>
        /// Set by the uninstall task on success and read by Uruchom after the message loop ends, to
        /// schedule removal of the program folder.
        /// </summary>
        private static bool odinstalowano;
        /// <summary>
        /// Holds the one-shot close timer from ZamknijPo in a field, so the timer stays referenced
        /// until it fires.
        /// </summary>
        private static System.Threading.Timer zegarZamkniecia;

        private static void Przygotuj(string t)
        {
            tryb = t;
            TEST_CEL = Program.Wartosc("cel");
            ZE_STAREJ = Program.Ma("--updated");
            // --updated to instalator uruchomiony przez starą wersję: to zawsze aktualizacja
            AKTUALIZACJA = Program.Ma("--aktualizuj") || ZE_STAREJ;
            URUCHOM_PO = Program.Ma("--aktualizuj") || Program.Ma("--force-run");
            string lokalne = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Default target is %LOCALAPPDATA%\Programs\<name>; in test mode the given path is
            // made absolute, so a relative "cel" resolves against the current directory.
            CEL = TEST_CEL != null ? Path.GetFullPath(TEST_CEL) : Path.Combine(lokalne, "Programs", NAZWA);
            EXE = Path.Combine(CEL, "JaltaRel Connect.exe");
            ZRODLO = Program.Folder;
            // In test mode shortcuts go under target\_skroty, leaving the user's real Start menu
            // and desktop untouched.
            if (TEST_CEL != null)
            {
                SkrotyStart = Path.Combine(CEL, "_skroty", "Start");
                SkrotyPulpit = Path.Combine(CEL, "_skroty", "Pulpit");
            }
            else
            {
                SkrotyStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft\Windows\Start Menu\Programs");
                SkrotyPulpit = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }

        private static void Postep(double ulamek, string opis)
        {
            // Clamps the fraction into 0..1, e.g. 1.2 becomes 1 and -0.1 becomes 0; before the
            // window exists the call does nothing.
            if (okno != null) okno.Wyslij("postep", new Dictionary<string, object> { { "ulamek", Math.Max(0, Math.Min(1, ulamek)) }, { "opis", opis } });
        }

        private static void Polecenie(string plik, string argumenty)
        {
            var p = new ProcessStartInfo(plik, argumenty) { UseShellExecute = false, CreateNoWindow = true };
            using (var proc = Process.Start(p)) proc.WaitForExit(30000);
        }

        /// <summary>
        /// Returns null when the exe is missing or anything throws. With package.json present it
        /// returns its "version", or "?" when that key is absent. Otherwise it returns the exe's
        /// product version only when the WebView2 Core dll sits beside it, else "starsza". EXE and
        /// CEL must already be set by Przygotuj.
        /// </summary>
        public static string ZainstalowanaWersja()
        {
            try
            {
                if (!File.Exists(EXE)) return null;
                string pakiet = Path.Combine(CEL, "resources", "app", "package.json");
                if (File.Exists(pakiet))
                {
                    var pack = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(pakiet));
                    object v;
                    return pack != null && pack.TryGetValue("version", out v) ? Convert.ToString(v) : "?";
                }
                string wersja = FileVersionInfo.GetVersionInfo(EXE).ProductVersion;
                if (!string.IsNullOrEmpty(wersja) && File.Exists(Path.Combine(CEL, "Microsoft.Web.WebView2.Core.dll")))
                    return wersja;
                return "starsza";
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Lists processes named like the program or "host" whose executable lies inside folder;
        /// the current process is excluded, so an installer running from that folder never closes
        /// itself.
        /// </summary>
        private static List<Process> Dzialajace(string folder)
        {
            var lista = new List<Process>();
            // The trailing backslash stops "C:\X\Prog" from matching "C:\X\Prog2\app.exe";
            // processes whose path cannot be read (null) are skipped.
            string prefiks = folder.TrimEnd('\\') + "\\";
            int moj = Process.GetCurrentProcess().Id;
            foreach (string nazwa in new[] { NAZWA, "host" })
                foreach (var p in Process.GetProcessesByName(nazwa))
                {
                    if (p.Id == moj) continue;
                    string sciezka = Win.SciezkaProcesu(p.Id);
                    if (sciezka != null && sciezka.StartsWith(prefiks, StringComparison.OrdinalIgnoreCase)) lista.Add(p);
                }
            return lista;
        }

        private static void ZamknijDzialajace(string folder)
        {
            foreach (var p in Dzialajace(folder))
                try { p.Kill(); } catch { }
            // After the kills it polls up to 20 × 250 ms = 5 s for the processes to disappear,
            // then returns whether or not they did.
            for (int i = 0; i < 20 && Dzialajace(folder).Count > 0; i++) Thread.Sleep(250);
        }

        private static List<string> Lista(string folder)
        {
            var lista = new List<string>();
            string prefiks = folder.TrimEnd('\\') + "\\";
            foreach (string plik in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                lista.Add(plik.Substring(prefiks.Length));
            return lista;
        }

        // Całość najpierw do folderu obok, dopiero potem podmiana: gdy kopiowanie pęknie w
        // połowie, zainstalowany program zostaje nietknięty.
        private static long Kopiuj(string doFolderu, Action<double, string> postep)
        {
            var pliki = Lista(ZRODLO);
            long suma = 0;
            foreach (string p in pliki) suma += new FileInfo(Path.Combine(ZRODLO, p)).Length;
            // An all-empty or empty source gives a total of 0; raising it to 1 keeps the fraction
            // below from dividing by zero.
            if (suma == 0) suma = 1;
            long gotowo = 0;
            for (int i = 0; i < pliki.Count; i++)
            {
                string cel = Path.Combine(doFolderu, pliki[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(cel));
                File.Copy(Path.Combine(ZRODLO, pliki[i]), cel, true);
                gotowo += new FileInfo(cel).Length;
                // Reports on every third file and on the last one, e.g. with 10 files at i = 0, 3,
                // 6, 9; the fraction is bytes copied over total bytes.
                if (i % 3 == 0 || i == pliki.Count - 1) postep((double)gotowo / suma, "Kopiuję pliki: " + (i + 1) + " z " + pliki.Count);
            }
            // The total source size is returned for the EstimatedSize registry value.
            return suma;
        }

        /// <summary>
        /// Tries up to six times, 300 ms apart, and rethrows the sixth failure; a folder that does
        /// not exist counts as success.
        /// </summary>
        private static void UsunFolder(string folder)
        {
            for (int i = 0; ; i++)
                try
                {
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    break;
                }
                catch
                {
                    if (i >= 5) throw;
                    Thread.Sleep(300);
                }
        }

        private static void Skrot(string folder)
        {
            Directory.CreateDirectory(folder);
            // The shortcut points at EXE, starts in CEL and carries the AUMID constant.
            JaltaRel.Connect.Skrot.Utworz(Path.Combine(folder, NAZWA + ".lnk"), EXE, CEL, "JaltaRel Connect: zdalny pulpit Studio Przykład", AUMID);
        }

        private static void Zarejestruj(long rozmiar)
        {
            // In test mode nothing is written to the registry.
            if (TEST_CEL != null) return;
            using (var klucz = Registry.CurrentUser.CreateSubKey(KLUCZ))
            {
                klucz.SetValue("DisplayName", NAZWA);
                klucz.SetValue("DisplayVersion", Program.Wersja);
                klucz.SetValue("Publisher", "Studio Przykład");
                klucz.SetValue("DisplayIcon", "\"" + EXE + "\",0");
                klucz.SetValue("InstallLocation", CEL);
                // Uninstalling from Windows runs the installed exe with --odinstaluj, which later
                // reaches Uruchom in uninstall mode.
                klucz.SetValue("UninstallString", "\"" + EXE + "\" --odinstaluj");
                klucz.SetValue("URLInfoAbout", "https://studio.example/");
                klucz.SetValue("HelpLink", "https://jaltarel.example/");
                klucz.SetValue("Comments", "Zdalny pulpit Studio Przykład");
                klucz.SetValue("NoModify", 1, RegistryValueKind.DWord);
                klucz.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size is stored in kilobytes, rounded: 5,000,000 bytes gives 4883.
                klucz.SetValue("EstimatedSize", (int)Math.Round(rozmiar / 1024.0), RegistryValueKind.DWord);
            }
        }

        // Usuwa wpisy starszych instalacji JaltaRel Connect z Dodaj/usuń programy, a ich foldery
        // spod %LOCALAPPDATA%\Programs razem z nimi.
        private static void SprzatnijStaryInstalator()
        {
            if (TEST_CEL != null) return;
            string programy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
                .ToLowerInvariant() + "\\";
            using (var klucz = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
            {
                if (klucz == null) return;
                foreach (string sub in klucz.GetSubKeyNames())
                {
                    // The current install's own key is never touched here.
                    if (sub == NAZWA) continue;
                    string nazwa, odinstaluj;
                    using (var k = klucz.OpenSubKey(sub))
                    {
                        if (k == null) continue;
                        nazwa = Convert.ToString(k.GetValue("DisplayName") ?? "");
                        odinstaluj = Convert.ToString(k.GetValue("UninstallString") ?? "");
                    }
                    if (!nazwa.StartsWith(NAZWA, StringComparison.OrdinalIgnoreCase)) continue;
                    // Takes the quoted path at the start of the uninstall string, e.g.
                    // "\"C:\...\Programs\X\Uninstall.exe\" /S" gives folder C:\...\Programs\X; an
                    // unquoted string gives no folder, so only the key is removed.
                    var m = Regex.Match(odinstaluj, "^\"([^\"]+)\"");
                    string folder = m.Success ? Path.GetDirectoryName(m.Groups[1].Value) : null;
                    // A folder is deleted only when it lies under Programs, differs from the
                    // current target and holds the program exe.
                    if (folder != null && folder.ToLowerInvariant().StartsWith(programy) &&
                        !string.Equals(folder, CEL, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(Path.Combine(folder, NAZWA + ".exe")))
                    {
                        ZamknijDzialajace(folder);
                        try { UsunFolder(folder); } catch { }
                    }
                    // The key is removed whether or not its folder matched.
                    try { klucz.DeleteSubKeyTree(sub, false); } catch { }
                }
            }
            if (ZE_STAREJ)
            {
                string stary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "jaltarel-connect-updater");
                // The old updater folder is not deleted directly but by a detached cmd after about
                // a minute.
                if (Directory.Exists(stary)) PoChwili(60, "rmdir /s /q " + Uruchamianie.Cudzyslow(stary));
            }
        }

        // Wykonuje polecenie w tle po podanej liczbie sekund.
        private static void PoChwili(int sekund, string polecenie)
        {
            // ping -n N sends N echoes about a second apart, so the command runs roughly N−1
            // seconds later; /d skips cmd AutoRun, and the process is not waited on.
            var p = new ProcessStartInfo("cmd.exe", "/d /c \"ping -n " + sekund + " 127.0.0.1 >nul & " + polecenie + "\"");
            p.UseShellExecute = false;
            p.CreateNoWindow = true;
            // Working directory is the temp folder, so cmd does not hold open the folder it is
            // about to delete.
            p.WorkingDirectory = Path.GetTempPath();
            Process.Start(p);
        }

        // Skrót na pulpicie wskazujący JaltaRel Connect w innym folderze kieruje na zainstalowaną wersję.
        private static void PoprawSkrotNaPulpicie()
        {
            string stary = Path.Combine(SkrotyPulpit, NAZWA + ".lnk");
            try
            {
                if (!File.Exists(stary)) return;
                string cel = JaltaRel.Connect.Skrot.Cel(stary) ?? "";
                // Rewritten only when the shortcut names a different exe with the program's file
                // name; an unreadable target becomes "" and fails the EndsWith test.
                if (!string.Equals(cel, EXE, StringComparison.OrdinalIgnoreCase) && cel.EndsWith(NAZWA + ".exe", StringComparison.OrdinalIgnoreCase))
                    Skrot(SkrotyPulpit);
            }
            catch { }
        }

        private static Dictionary<string, object> Wynik(bool ok, string blad)
        {
            var w = new Dictionary<string, object> { { "ok", ok } };
            // Result shape sent back to the window: "ok" plus "cel" on success, or "blad" with the
            // error message.
            if (ok) w["cel"] = CEL; else w["blad"] = blad;
            return w;
        }

        // Folder wolno zastąpić albo usunąć tylko, gdy go nie ma, jest pusty albo zawiera JaltaRel Connect.
        private static bool NaszFolder(string folder)
        {
            if (!Directory.Exists(folder)) return true;
            if (File.Exists(Path.Combine(folder, NAZWA + ".exe"))) return true;
            // Emptiness is checked by asking the enumerator for just the first entry.
            using (var e = Directory.EnumerateFileSystemEntries(folder).GetEnumerator()) return !e.MoveNext();
        }

        // Przeniesienie folderu, ponawiane 12 razy co 400 ms, póki pliki są zajęte.
        private static bool Przenies(string z, string doF)
        {
            // Each failure sleeps 400 ms, including the twelfth, so a hopeless move takes about
            // 4.8 s; only the last failure is logged.
            for (int i = 0; i < 12; i++)
                try { Directory.Move(z, doF); return true; }
                catch (Exception e) { if (i == 11) Dziennik.Zapisz("instalator: nie mogę przenieść " + z + " -> " + doF + ": " + e.Message); Thread.Sleep(400); }
            return false;
        }

        private static void Bezpiecznie(string co, Action a)
        {
            // Logs and swallows the error, so optional steps such as shortcuts or registry entries
            // cannot fail the whole install.
            try { a(); } catch (Exception e) { Dziennik.Zapisz("instalator: " + co + ": " + e.Message); }
        }

        private static Dictionary<string, object> Instaluj(bool pulpit)
        {
            try
            {
                // A foreign, non-empty folder is never replaced.
                if (!NaszFolder(CEL))
                    throw new Exception("Folder " + CEL + " nie wygląda na folder " + NAZWA + ", więc go nie zastąpię.");
                string nowy = CEL + ".nowy", stary = CEL + ".stary";
                Directory.CreateDirectory(Path.GetDirectoryName(CEL));
                // A ".nowy" folder left by an interrupted run is discarded before copying.
                if (Directory.Exists(nowy)) UsunFolder(nowy);
                // Copying maps onto 0–0.85 of the bar; half the bytes copied shows 0.425.
                long rozmiar = Kopiuj(nowy, (u, opis) => Postep(u * 0.85, opis));
                Postep(0.86, "Zamykam " + NAZWA + ", jeśli działa…");
                // Running copies are closed only after the copy has finished.
                ZamknijDzialajace(CEL);
                Postep(0.88, "Podmieniam pliki programu…");
                if (Directory.Exists(stary)) Bezpiecznie("stary folder", () => UsunFolder(stary));
                // If the installed folder cannot be moved aside, the new copy is thrown away and
                // the installed version is left in place.
                if (Directory.Exists(CEL) && !Przenies(CEL, stary))
                {
                    Bezpiecznie("folder nowej wersji", () => UsunFolder(nowy));
                    throw new Exception("Nie mogę zastąpić poprzedniej wersji: jej pliki są w użyciu. Zamknij " + NAZWA + " i spróbuj jeszcze raz.");
                }
                if (!Przenies(nowy, CEL))
                {
                    // Rollback: the previous version is moved back when the new one could not take
                    // its place.
                    if (Directory.Exists(stary) && !Directory.Exists(CEL)) Przenies(stary, CEL);
                    throw new Exception("Nie mogę przenieść nowej wersji na miejsce poprzedniej.");
                }
                if (Directory.Exists(stary))
                    try { UsunFolder(stary); }
                    catch { PoChwili(30, "rmdir /s /q " + Uruchamianie.Cudzyslow(stary)); }
                Postep(0.93, "Tworzę skróty…");
                Bezpiecznie("skrót w menu Start", () => Skrot(SkrotyStart));
                if (pulpit) Bezpiecznie("skrót na pulpicie", () => Skrot(SkrotyPulpit));
                else Bezpiecznie("skrót na pulpicie", PoprawSkrotNaPulpicie);
                Postep(0.96, "Rejestruję JaltaRel Connect w Windows…");
                // Own key is skipped by SprzatnijStaryInstalator, so cleanup before Zarejestruj
                // cannot remove the entry about to be written.
                Bezpiecznie("starsze wersje", SprzatnijStaryInstalator);
                Bezpiecznie("wpis w Windows", () => Zarejestruj(rozmiar));
                // po poprawnej instalacji zapis o nieudanej wersji jest już nieaktualny
                Nieudana.Usun();
                Postep(1, "Gotowe");
                Dziennik.Zapisz("instalator: zainstalowano " + Program.Wersja + " w " + CEL);
                return Wynik(true, null);
            }
            catch (Exception e) { Dziennik.Zapisz("instalator: " + e); return Wynik(false, e.Message); }
        }

        // Ustawienia i dzienniki z %APPDATA%\JaltaRel Connect i %LOCALAPPDATA%\JaltaRel Connect
        // usuwa tylko na życzenie.
        private static Dictionary<string, object> Odinstaluj(bool dane)
        {
            try
            {
                Postep(0.1, "Zamykam " + NAZWA + "…");
                ZamknijDzialajace(CEL);
                Postep(0.4, "Usuwam skróty…");
                foreach (string folder in new[] { SkrotyStart, SkrotyPulpit })
                    try
                    {
                        string lnk = Path.Combine(folder, NAZWA + ".lnk");
                        // A shortcut is deleted only when its target resolves to this EXE; a null
                        // target makes GetFullPath throw, which the catch absorbs.
                        if (File.Exists(lnk) && string.Equals(Path.GetFullPath(JaltaRel.Connect.Skrot.Cel(lnk)), EXE, StringComparison.OrdinalIgnoreCase)) File.Delete(lnk);
                    }
                    catch { }
                Postep(0.6, "Usuwam wpis z Windows…");
                // Registry cleanup removes the uninstall key and the Run value with the program's
                // name, and is skipped in test mode.
                if (TEST_CEL == null)
                {
                    try { Registry.CurrentUser.DeleteSubKeyTree(KLUCZ, false); } catch { }
                    try
                    {
                        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) if (run != null) run.DeleteValue(NAZWA, false);
                    }
                    catch { }
                }
                if (dane)
                {
                    Postep(0.8, "Usuwam ustawienia " + NAZWA + "…");
                    foreach (string folder in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NAZWA), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NAZWA) })
                        try { UsunFolder(folder); } catch { }
                }
                Postep(1, "Gotowe");
                return Wynik(true, null);
            }
            catch (Exception e) { return Wynik(false, e.Message); }
        }

        // Folder programu usuwa w tle po zamknięciu okna, bo instalator może z niego działać.
        private static void UsunPoZamknieciu()
        {
            if (!NaszFolder(CEL))
            {
                Dziennik.Zapisz("odinstalowanie: " + CEL + " nie wygląda na " + NAZWA + ", nie usuwam");
                return;
            }
            PoChwili(3, "rmdir /s /q " + Uruchamianie.Cudzyslow(CEL));
        }

        // Bez zainstalowanej wersji nie ma do czego wracać.
        public static bool PrzywrocPoprzednia(string powod)
        {
            Dziennik.Zapisz("instalator: " + powod + "; wracam do zainstalowanej wersji");
            // The failed version is recorded before checking for an installed exe, so the record
            // stays even when there is nothing to start.
            Nieudana.Zapisz(Program.Wersja, powod);
            if (!File.Exists(EXE)) return false;
            // When launched with --w-tle, the restored version starts with --autostart.
            string argumenty = Program.Ma("--w-tle") ? "--autostart" : "";
            if (File.Exists(Path.Combine(CEL, "resources", "app", "package.json")))
                argumenty = (argumenty + @" ""--host-resolver-rules=MAP aktualizacje.jaltarel.example ~NOTFOUND""").Trim();
            try { Uruchamianie.Start(EXE, argumenty, CEL); return true; }
            catch (Exception e) { Dziennik.Zapisz("instalator: nie mogę uruchomić " + EXE + ": " + e.Message); return false; }
        }

        // Brak WebView2: przy aktualizacji wraca do zainstalowanej wersji i zwraca 3, inaczej 2.
        public static int BezWebView2(string powod)
        {
            Przygotuj("instaluj");
            // 3 only when this was an update and the previous version actually started; every
            // other case gives 2.
            if (AKTUALIZACJA && PrzywrocPoprzednia(powod + ", aktualizacja przerwana")) return 3;
            return 2;
        }

        public static int Uruchom(string t)
        {
            Przygotuj(t);
            // Per-run data folder for the window in temp, e.g. "JaltaRel-Connect-instalator-dane"
            // with spaces turned into dashes.
            string dane = Path.Combine(Path.GetTempPath(), NAZWA.Replace(" ", "-") + "-instalator-dane");
            // WindowsFormsSynchronizationContext (Okno.Uruchom) liczy na AutoInstall
            WindowsFormsSynchronizationContext.AutoInstall = true;
            okno = new Okno(
                Path.Combine(Program.Folder, "ui", "instalator.html"), "instalator",
                t == "odinstaluj" ? "Odinstaluj " + NAZWA : "Instalator " + NAZWA,
                new Size(820, 520), new Size(820, 520), false, dane, Program.Dev);
            okno.Obsluga = Obsluga;
            // The window stays hidden until the page signals it is ready, then is shown and pushed
            // to the foreground.
            okno.Gotowe += () => { okno.Show(); okno.Activate(); Win.SetForegroundWindow(okno.Handle); };
            _ = okno.Handle; // uchwyt w wątku okna
            okno.Wysrodkuj();
            var kontekst = new ApplicationContext();
            // Closing the window ends Application.Run below.
            okno.FormClosed += (o, e) => kontekst.ExitThread();
            // Start is async void: it returns at its first await and continues on the window's
            // synchronization context once the loop is running.
            Start(kontekst);
            Application.Run(kontekst);
            // The loop has ended and the window is closed, so the folder can be scheduled for
            // deletion.
            if (odinstalowano) UsunPoZamknieciu();
            return 0;
        }

        /// <summary>
        /// If the window fails to open during an update install it falls back to the previous
        /// version; otherwise it shows an error box. Either way the loop is ended.
        /// </summary>
        private static async void Start(ApplicationContext kontekst)
        {
            try { await okno.Uruchom(); }
            catch (Exception e)
            {
                Dziennik.Zapisz("instalator: okno: " + e);
                if (AKTUALIZACJA && tryb == "instaluj") PrzywrocPoprzednia("okno instalatora się nie otworzyło (" + e.GetType().Name + ")");
                else MessageBox.Show("Nie udało się otworzyć instalatora " + NAZWA + ".\n\n" + e.Message +
                    "\n\nZaktualizuj system Windows albo zainstaluj \u201eMicrosoft Edge WebView2 Runtime\u201d i spróbuj jeszcze raz.",
                    NAZWA, MessageBoxButtons.OK, MessageBoxIcon.Error);
                kontekst.ExitThread();
            }
        }

        private static void ZamknijPo(int ms)
        {
            // One-shot timer whose callback runs on a pool thread, so closing is marshalled with
            // BeginInvoke; PozwolZamknac is set first so Close goes through.
            zegarZamkniecia = new System.Threading.Timer(_ =>
            {
                try { okno.BeginInvoke(new Action(() => { okno.PozwolZamknac = true; okno.Close(); })); } catch { }
            }, null, ms, Timeout.Infinite);
        }

        private static object Obsluga(string nazwa, object[] a)
        {
            // The first argument is read as an options dictionary; ma returns true only for a key
            // holding boolean true, and false for anything missing or of another type.
            var opcje = a.Length > 0 ? a[0] as Dictionary<string, object> : null;
            Func<string, bool> ma = k => { object v; return opcje != null && opcje.TryGetValue(k, out v) && v is bool && (bool)v; };
            switch (nazwa)
            {
                case "instalator:stan":
                    // State snapshot the page reads, including whether copies are running from the
                    // target.
                    return new Dictionary<string, object>
                    {
                        { "tryb", tryb }, { "aktualizacja", AKTUALIZACJA }, { "uruchomPo", URUCHOM_PO },
                        { "wersja", Program.Wersja }, { "zainstalowana", ZainstalowanaWersja() }, { "cel", CEL },
                        { "test", TEST_CEL != null },
                        { "dziala", Dzialajace(CEL).Count > 0 }
                    };
                case "instalator:instaluj":
                {
                    bool pulpit = ma("pulpit");
                    // Installing runs on a pool thread and the window receives the Task; a failed
                    // update restarts the previous version, and in background mode the window
                    // closes 20 s later.
                    return Task.Run<object>(() =>
                    {
                        var wynik = Instaluj(pulpit);
                        if (!(bool)wynik["ok"] && AKTUALIZACJA)
                        {
                            PrzywrocPoprzednia("instalacja nieudana: " + wynik["blad"]);
                            if (Program.Ma("--w-tle")) ZamknijPo(20000);
                        }
                        return wynik;
                    });
                }
                case "instalator:odinstaluj":
                {
                    bool dane = ma("dane");
                    // Uninstall success is stored in odinstalowano for Uruchom to act on after the
                    // window closes.
                    return Task.Run<object>(() => { var w = Odinstaluj(dane); odinstalowano = (bool)w["ok"]; return w; });
                }
                case "instalator:uruchom":
                {
                    string argumenty = AKTUALIZACJA && Program.Ma("--w-tle") ? "--autostart" : "";
                    if (File.Exists(EXE))
                        try { Win.AllowSetForegroundWindow(-1); Uruchamianie.Start(EXE, argumenty, CEL); }
                        catch (Exception e) { Dziennik.Zapisz("instalator: uruchomienie: " + e.Message); }
                    okno.PozwolZamknac = true; okno.Close();
                    return null;
                }
                case "instalator:zamknij":
                    okno.PozwolZamknac = true; okno.Close();
                    return null;
            }
            // Any name not handled above throws back to the window.
            throw new Exception("nieznane wywołanie: " + nazwa);
        }
    }
}
