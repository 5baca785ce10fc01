/*
 * Runs the program in installer and uninstaller mode against a target folder given with --cel, or
 * under HOME when none is given, and checks the files, shortcuts, registry values, exit codes and
 * processes it leaves. Helpers start the installer, send instalator: calls through Uruchomienie,
 * close the window and expect a zero exit, and find programs it launched by scanning this run's
 * processes. Shortcut files are read and edited as raw bytes through Latin-1, which maps every
 * byte to one character, so encoded paths can be searched and replaced as text. Kopia builds an
 * installed-looking folder from the build output so update and failure paths have something to
 * replace or return to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace JaltaRel.Connect.Tests
{
    /// Instalator i deinstalator na celu testowym (--cel): pliki, skróty w CEL/_skroty, tryb aktualizacji.
    public class InstalatorTesty
    {
        /// <summary>
        /// NAZWA names the exe, the shortcuts and the data folders; OPIS and AUMID are expected
        /// inside each shortcut.
        /// </summary>
        const string NAZWA = "JaltaRel Connect", OPIS = "JaltaRel Connect: zdalny pulpit Studio Przykład", AUMID = "eu.jaltarel.connect";

        static string Exe(string cel) => Path.Combine(cel, NAZWA + ".exe");
        /// <summary>
        /// With --cel, shortcuts go under the target's _skroty folder, one subfolder per place
        /// (Start, Pulpit).
        /// </summary>
        static string Lnk(string cel, string gdzie) => Path.Combine(cel, "_skroty", gdzie, NAZWA + ".lnk");
        static string L(byte[] b) => Encoding.Latin1.GetString(b);
        // Skrót zawiera tekst zapisany w UTF-16 (ścieżka, folder roboczy, opis, AUMID).
        static bool Ma(string lnk, string tekst) => L(File.ReadAllBytes(lnk)).Contains(L(Encoding.Unicode.GetBytes(tekst)));

        // Kieruje skrót na inną ścieżkę tej samej długości (ANSI i UTF-16).
        static void Przestaw(string lnk, string z, string na)
        {
            var s = L(File.ReadAllBytes(lnk));
            // Both the UTF-8 and the UTF-16 form of the path are replaced; equal lengths keep the
            // file's size and every later offset unchanged.
            foreach (var e in new[] { Encoding.UTF8, Encoding.Unicode }) s = s.Replace(L(e.GetBytes(z)), L(e.GetBytes(na)));
            File.WriteAllBytes(lnk, Encoding.Latin1.GetBytes(s));
        }

        // Zainstalowana kopia bez instalatora: pliki folderu programu.
        static void Kopia(string cel)
        {
            // Copies every file of the build output with its relative path, so the target looks
            // like an installed copy without running the installer.
            foreach (var f in Directory.GetFiles(Uruchomienie.Folder, "*", SearchOption.AllDirectories))
            {
                var c = Path.Combine(cel, Path.GetRelativePath(Uruchomienie.Folder, f));
                Directory.CreateDirectory(Path.GetDirectoryName(c)); File.Copy(f, c);
            }
        }

        static JsonNode Instaluj(Uruchomienie u, string cel, bool pulpit, bool zamknij = true)
        {
            // Starts the installer for cel and runs instalator:instaluj; pulpit asks for a desktop
            // shortcut.
            var w = u.Start(null, "--instalator", "--cel=" + cel).Wywolaj("instalator:instaluj", new { pulpit })["w"];
            // Passing false leaves the installer open for a test that sends its own next call.
            if (zamknij) Zamknij(u);
            return w;
        }

        static void Zamknij(Uruchomienie u)
        {
            // Sent without waiting for a reply, since the window closes; a clean close must exit
            // with code 0 within 30 seconds.
            u.Wyslij("{\"m\":\"instalator:zamknij\",\"id\":0}");
            Assert.True(u.Proces.WaitForExit(30000), "okno się nie zamknęło");
            Assert.Equal(0, u.Proces.ExitCode);
        }

        // Wiersz poleceń programu uruchomionego z exe (w środowisku tego testu).
        static string Uruchomiony(Uruchomienie u, string exe)
        {
            string w = null;
            // The exe followed by NUL matches it as a whole argument of a command line; only
            // processes carrying this run's TMPDIR are searched, for up to 60 seconds.
            Uruchomienie.Az(() => (w = u.Polecenia().FirstOrDefault(c => c.Contains(exe + "\0"))) != null, 60, "uruchomienia " + exe);
            return w;
        }

        [Fact]
        public void Stan_PodajeTrybFlagiIZainstalowanaWersje()
        {
            using var u = new Uruchomienie();
            string cel = Path.Combine(u.Katalog, "cel");
            // With nothing at cel the state is install mode, no update, no start afterwards, no
            // installed version, test true and dziala false.
            var s = u.Start(null, "--instalator", "--cel=" + cel).Wywolaj("instalator:stan")["w"];
            Assert.Equal(("instaluj", false, false, "1.0.0", (string)null, cel, true, false), ((string)s["tryb"], (bool)s["aktualizacja"], (bool)s["uruchomPo"],
                (string)s["wersja"], (string)s["zainstalowana"], (string)s["cel"], (bool)s["test"], (bool)s["dziala"]));
            Zamknij(u);
            Directory.CreateDirectory(cel); File.Copy(Uruchomienie.Exe, Exe(cel));
            // With only the exe copied, --updated marks an update without a start afterwards, and
            // the installed copy is reported as starsza.
            s = u.Start(null, "--instalator", "--updated", "--cel=" + cel).Wywolaj("instalator:stan")["w"];
            Assert.Equal((true, false, "starsza"), ((bool)s["aktualizacja"], (bool)s["uruchomPo"], (string)s["zainstalowana"]));
            Zamknij(u);
            // Once the WebView2 core library sits next to the exe the installed version reads
            // 1.0.0, and --aktualizuj also asks for a start afterwards.
            File.Copy(Path.Combine(Uruchomienie.Folder, "Microsoft.Web.WebView2.Core.dll"), Path.Combine(cel, "Microsoft.Web.WebView2.Core.dll"));
            s = u.Start(null, "--instalator", "--aktualizuj", "--cel=" + cel).Wywolaj("instalator:stan")["w"];
            Assert.Equal((true, true, "1.0.0"), ((bool)s["aktualizacja"], (bool)s["uruchomPo"], (string)s["zainstalowana"]));
            Zamknij(u);
        }

        [Fact]
        public void Instaluj_KopiujeProgramTworzySkrotyIPodajePostep()
        {
            using var u = new Uruchomienie();
            string cel = Path.Combine(u.Katalog, "cel");
            var w = Instaluj(u, cel, true);
            Assert.True((bool)w["ok"]); Assert.Equal(cel, (string)w["cel"]);
            var pliki = Directory.GetFiles(Uruchomienie.Folder, "*", SearchOption.AllDirectories);
            // Progress counts copied files: one event reads 1 of the number of build output files,
            // and the Gotowe event reports a fraction of 1.0.
            u.Zdarzenie("postep", d => (string)d["opis"] == "Kopiuję pliki: 1 z " + pliki.Length);   // Mono może zamienić kolejność pierwszych zdarzeń z innego wątku
            Assert.Equal(1.0, (double)u.Zdarzenie("postep", d => (string)d["opis"] == "Gotowe")["ulamek"]);
            // Every build file arrives at the same relative path with the same size.
            foreach (var f in pliki)
                Assert.Equal(new FileInfo(f).Length, new FileInfo(Path.Combine(cel, Path.GetRelativePath(Uruchomienie.Folder, f))).Length);
            foreach (var g in new[] { "Start", "Pulpit" })
                Assert.All(new[] { Exe(cel), cel, OPIS, AUMID }, t => Assert.True(Ma(Lnk(cel, g), t), g + ": " + t));
            // The .nowy staging folder is gone after a successful install.
            Assert.False(Directory.Exists(cel + ".nowy"));
        }

        [Fact]
        public void Instaluj_KierujeSkrotNaPulpicieZInnegoFolderuNaZainstalowany()
        {
            // Bez --cel: folder, pulpit i rejestr Mono leżą w HOME tego testu.
            using var u = new Uruchomienie();
            // Default target folder and desktop shortcut, both under this run's HOME.
            string cel = Path.Combine(u.Home, ".local", "share", "Programs", NAZWA), lnk = Path.Combine(u.Home, "Desktop", NAZWA + ".lnk");
            Assert.True((bool)u.Start(null, "--instalator").Wywolaj("instalator:instaluj", new { pulpit = true })["w"]["ok"]);
            Zamknij(u);
            // The uninstall key under HKCU records the installed version.
            Assert.Contains("1.0.0", u.Rejestr("software/microsoft/windows/currentversion/uninstall/" + NAZWA));
            // The desktop shortcut is pointed at a folder of the same path length; a second
            // install without pulpit must still point it back at the installed exe.
            Przestaw(lnk, cel, cel.Replace("Programs", "Programz"));
            Assert.True((bool)u.Start(null, "--instalator").Wywolaj("instalator:instaluj", new { pulpit = false })["w"]["ok"]);
            Zamknij(u);
            Assert.True(Ma(lnk, Exe(cel)));
        }

        [Fact]
        public void Uruchom_StartujeZainstalowanyProgramIZamykaOkno()
        {
            using var u = new Uruchomienie();
            // A second run with its own TMPDIR, so the program its installer launches is told
            // apart from the first one's.
            using var w = new Uruchomienie();
            string cel = Path.Combine(u.Katalog, "cel");
            Assert.True((bool)Instaluj(u, cel, false, false)["ok"]);
            // instalator:uruchom starts the installed program and ends the installer, so no reply
            // is awaited.
            u.Wyslij("{\"m\":\"instalator:uruchom\",\"id\":9}");
            Assert.True(u.Proces.WaitForExit(30000));
            // A normal install starts the program without --autostart.
            Assert.DoesNotContain("--autostart", Uruchomiony(u, Exe(cel)));
            // po aktualizacji w tle program startuje ukryty
            w.Start(null, "--instalator", "--aktualizuj", "--w-tle", "--cel=" + cel).Wyslij("{\"m\":\"instalator:uruchom\",\"id\":9}");
            Assert.True(w.Proces.WaitForExit(30000));
            // The command line ends with the exe and --autostart as its last argument.
            Assert.EndsWith(Exe(cel) + "\0--autostart\0", Uruchomiony(w, Exe(cel)));
        }

        [Fact]
        public void Aktualizacja_NieudanaZapisujeWersjeWracaDoKopiiIZamykaSiePo20s()
        {
            using var u = new Uruchomienie();
            string cel = Path.Combine(u.Katalog, "cel");
            Kopia(cel);
            // A file at cel.nowy blocks creating the staging folder, so copying fails while the
            // installed copy stays intact.
            File.WriteAllText(cel + ".nowy", "plik w miejscu folderu .nowy: kopiowanie się nie uda");
            // Timed from before the start to check the window closes by itself after the failure.
            var zegar = Stopwatch.StartNew();
            var w = u.Start(null, "--instalator", "--aktualizuj", "--w-tle", "--cel=" + cel).Wywolaj("instalator:instaluj", new { pulpit = false })["w"];
            Assert.False((bool)w["ok"]);
            // The failed version is recorded as the first line of aktualizacja-nieudana.txt under
            // the data folder's lokalne.
            Assert.Equal("1.0.0", File.ReadAllLines(Path.Combine(u.Dane, "lokalne", "aktualizacja-nieudana.txt"))[0]);
            // The installer falls back to the existing copy, starting it hidden with --autostart.
            Assert.EndsWith("\0--autostart\0", Uruchomiony(u, Exe(cel)));
            Assert.True(u.Proces.WaitForExit(60000), "okno nie zamknęło się samo");
            // The 19 second lower bound shows the window waited about 20 seconds before closing,
            // not that it closed at once.
            Assert.InRange(zegar.Elapsed.TotalSeconds, 19, 60);
        }

        [Fact]
        public void Odinstaluj_UsuwaSkrotyDaneIPotemFolder()
        {
            using var u = new Uruchomienie();
            string cel = Path.Combine(u.Katalog, "cel");
            Assert.True((bool)Instaluj(u, cel, true)["ok"]);
            var dane = new[] { Path.Combine(u.Home, ".config", NAZWA), Path.Combine(u.Home, ".local", "share", NAZWA) };
            // Both data folders under HOME get a settings file, so their removal shows dane true
            // deletes them with their contents.
            foreach (var d in dane) { Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "ustawienia.json"), "{}"); }
            var w = u.Start(null, "--odinstaluj", "--cel=" + cel).Wywolaj("instalator:odinstaluj", new { dane = true })["w"];
            Assert.True((bool)w["ok"]);
            Assert.False(File.Exists(Lnk(cel, "Start")) || File.Exists(Lnk(cel, "Pulpit")), "skróty zostały");
            Assert.DoesNotContain(dane, Directory.Exists);
            // Shortcuts and data go while the uninstaller runs; the program folder stays until the
            // window closes, then disappears within 30 seconds.
            Assert.True(Directory.Exists(cel));
            Zamknij(u);
            Uruchomienie.Az(() => !Directory.Exists(cel), 30, "usunięcia " + cel);
        }

        // Reguły

        [Fact]
        public void Instaluj_OdmawiaObcegoFolderuAZainstalowanyZastepujeBezNowyIStary()
        {
            using var u = new Uruchomienie();
            string obcy = Path.Combine(u.Katalog, "obcy"), cel = Path.Combine(u.Katalog, "cel");
            Directory.CreateDirectory(obcy); File.WriteAllText(Path.Combine(obcy, "dokument.txt"), "moje");
            // A folder holding only a user's file is not taken as an installation: the install
            // fails with this message and touches nothing.
            var w = Instaluj(u, obcy, true);
            Assert.False((bool)w["ok"]);
            Assert.Equal("Folder " + obcy + " nie wygląda na folder " + NAZWA + ", więc go nie zastąpię.", (string)w["blad"]);
            Assert.Equal(new[] { Path.Combine(obcy, "dokument.txt") }, Directory.GetFileSystemEntries(obcy));
            Assert.False(Directory.Exists(obcy + ".nowy"));
            // zainstalowana kopia z plikiem, którego nowa wersja nie ma, i resztki przerwanej instalacji
            Kopia(cel); File.WriteAllText(Path.Combine(cel, "stary.txt"), "");
            Directory.CreateDirectory(cel + ".nowy"); File.WriteAllText(Path.Combine(cel + ".nowy", "smiec.txt"), "");
            // Installing over a real copy replaces the folder whole: a file only the old copy had
            // and the leftover .nowy content both go, and neither .nowy nor .stary stays.
            Assert.True((bool)Instaluj(u, cel, false)["ok"]);
            Assert.True(File.Exists(Exe(cel)));
            Assert.False(File.Exists(Path.Combine(cel, "stary.txt")) || File.Exists(Path.Combine(cel, "smiec.txt")));
            Assert.False(Directory.Exists(cel + ".nowy") || Directory.Exists(cel + ".stary"), ".nowy albo .stary zostały");
        }

        [Fact]
        public void BrakSilnika_Kod3GdyJestDoCzegoWrocic2GdyNie()
        {
            using var u = new Uruchomienie();
            string cel = Path.Combine(u.Katalog, "cel");
            Kopia(cel);
            // Points WEBVIEW2_BROWSER_EXECUTABLE_FOLDER at a folder that does not exist.
            u.Srodowisko["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = Path.Combine(u.Katalog, "brak");
            u.Start(null, "--instalator", "--aktualizuj", "--cel=" + cel);
            // With an installed copy to fall back on, the exit code is 3 and that copy is started.
            Assert.True(u.Proces.WaitForExit(30000)); Assert.Equal(3, u.Proces.ExitCode);
            Uruchomiony(u, Exe(cel));
            // Srodowisko still holds the same folder setting; with a target that does not exist
            // the exit code is 2.
            u.Start(null, "--instalator", "--updated", "--cel=" + Path.Combine(u.Katalog, "pusty"));
            Assert.True(u.Proces.WaitForExit(30000)); Assert.Equal(2, u.Proces.ExitCode);
        }

        [Fact]
        public void Odinstaluj_ZostawiaCudzySkrotIObcyFolder()
        {
            using var u = new Uruchomienie();
            string cel = Path.Combine(u.Katalog, "cel"), obcy = Path.Combine(u.Katalog, "obcy");
            Assert.True((bool)Instaluj(u, cel, true)["ok"]);
            // The desktop shortcut now points elsewhere, so the uninstaller keeps it, while the
            // Start shortcut that still points at cel is removed.
            Przestaw(Lnk(cel, "Pulpit"), cel, Path.Combine(u.Katalog, "cez"));
            Assert.True((bool)u.Start(null, "--odinstaluj", "--cel=" + cel).Wywolaj("instalator:odinstaluj", new { dane = false })["w"]["ok"]);
            Assert.False(File.Exists(Lnk(cel, "Start")));
            Assert.True(File.Exists(Lnk(cel, "Pulpit")));
            Zamknij(u);
            Directory.CreateDirectory(obcy); File.WriteAllText(Path.Combine(obcy, "dokument.txt"), "moje");
            // Uninstalling from a foreign folder reports ok but only logs that it will not delete
            // it.
            Assert.True((bool)u.Start(null, "--odinstaluj", "--cel=" + obcy).Wywolaj("instalator:odinstaluj", new { dane = false })["w"]["ok"]);
            Zamknij(u);
            Assert.Contains(obcy + " nie wygląda na " + NAZWA + ", nie usuwam", u.Log);
            // Waits so a delayed folder deletion, like the one after closing in the uninstall
            // test, would have had time to happen.
            Thread.Sleep(5000);
            Assert.True(File.Exists(Path.Combine(obcy, "dokument.txt")));
        }
    }
}
