/*
 * Drives the program's page calls and events end to end. Each test starts a fresh run with its own
 * data, home and temp folders, sends calls such as stan, nowe-haslo or ustaw-serwer, and checks
 * the replies against what the program leaves outside itself. Those traces are the settings file,
 * the host's JSON file and start lines in the app log, the Mono registry values under HOME, the X
 * window's map state and the clipboard. Several tests stop and start the same run to check what
 * survives a restart, since its folders stay in place between Start calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace JaltaRel.Connect.Tests
{
    /// The app's jobs (Aplikacja), each through the page messages of a started program.
    public class AplikacjaTesty
    {
        /// <summary>
        /// Reads the HKCU Run key, which holds the autostart command while autostart is on; empty
        /// text when the key has no values.
        /// </summary>
        static string Run(Uruchomienie u) => u.Rejestr("software/microsoft/windows/currentversion/run");

        static string Polecenie(string plik, string argumenty)
        {
            var p = Process.Start(new ProcessStartInfo(plik, argumenty) { RedirectStandardOutput = true });
            // Output is read to its end before WaitForExit, so a child that fills the pipe cannot
            // block waiting for a reader.
            string w = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return w;
        }

        /// Map state of the program's top window on the test's X display.
        static string StanOkna()
        {
            // Takes the first top-level window titled with the program's name from the root's
            // children and keeps its hex id; the second xwininfo call then reports its Map State,
            // which the tests compare with IsUnMapped.
            var okno = Regex.Match(Polecenie("xwininfo", "-root -children"), "(0x[0-9a-f]+) \"JaltaRel Connect\"").Groups[1].Value;
            return Regex.Match(Polecenie("xwininfo", "-id " + okno), "Map State: (\\w+)").Groups[1].Value;
        }

        /// <summary>
        /// Every host start the program logs; Last() is the most recent, showing the arguments
        /// (-id, -server) the host was last started with.
        /// </summary>
        static string[] StartyHosta(Uruchomienie u) => u.Log.Split('\n').Where(l => l.Contains("host: start")).ToArray();

        [Fact]
        public void Start_PokazujeIdIHasloZHostaIStan()
        {
            using var u = new Uruchomienie().Start();
            var s = u.Online();
            // The ID shown to the page is exactly nine digits and must equal the id the host wrote
            // to its JSON file in TMPDIR, with the page's haslo equal to the file's pass.
            Assert.Matches(@"^\d{9}$", (string)s["id"]);
            var plik = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(u.Tmp, "jaltarel-connect-*.json").Single()));
            Assert.Equal((string)plik["id"], (string)s["id"]);
            Assert.Equal((string)plik["pass"], (string)s["haslo"]);
            // stan reports the current ID, the version and the default server when neither a saved
            // server nor CONNECT_SERVER overrides it.
            var w = u.Wywolaj("stan")["w"];
            Assert.Equal((string)s["id"], (string)w["id"]);
            Assert.Equal("1.0.0", (string)w["wersja"]);
            Assert.Equal("wss://connect.jaltarel.example:5938/ws", (string)w["serwer"]);
        }

        [Fact]
        public void NoweHaslo_TenSamIdNoweHaslo()
        {
            using var u = new Uruchomienie().Start();
            var s = u.Online();
            u.Wywolaj("nowe-haslo");
            // Waits for an online status with a different password, because the first online
            // status was already taken out of the queue by Online.
            var n = u.Zdarzenie("status", d => (string)d["stan"] == "online" && (string)d["haslo"] != (string)s["haslo"]);
            Assert.Equal((string)s["id"], (string)n["id"]);
            // A new password restarts the host with the old ID passed as -id, which is how the ID
            // is kept.
            Assert.Contains("-id " + s["id"], StartyHosta(u).Last());
        }

        [Fact]
        public void NoweId_HostBezIdNoweIdWUstawieniach()
        {
            using var u = new Uruchomienie().Start();
            var s = u.Online();
            // kluczId is read before the call so the test can show it is replaced along with the
            // ID.
            var klucz = (string)JsonNode.Parse(u.Ustawienia)["kluczId"];
            Assert.True((bool)u.Wywolaj("nowe-id")["w"]["ok"]);
            var n = u.Zdarzenie("status", d => (string)d["stan"] == "online" && (string)d["id"] != (string)s["id"]);
            // For a new ID the host is started without -id, so it gets a fresh one that the
            // program then saves.
            Assert.DoesNotMatch(" -id ", StartyHosta(u).Last());
            // Polled because the settings write may land after the status event.
            Uruchomienie.Az(() => (string)JsonNode.Parse(u.Ustawienia)["id"] == (string)n["id"], 10, "nowe ID w ustawieniach");
            Assert.NotEqual(klucz, (string)JsonNode.Parse(u.Ustawienia)["kluczId"]);
        }

        [Fact]
        public void UstawSerwer_ZapisujeRestartujeHostaAEnvWygrywa()
        {
            using var u = new Uruchomienie().Start();
            u.Online();
            var w = u.Wywolaj("ustaw-serwer", "ws://localhost:9/ws")["w"];
            Assert.Equal("ws://localhost:9/ws", (string)w["serwer"]);
            Uruchomienie.Az(() => StartyHosta(u).Last().Contains("-server ws://localhost:9/ws"), 15, "hosta z nowym serwerem");
            // Any other scheme is refused with this message and leaves the saved server as it was.
            w = u.Wywolaj("ustaw-serwer", "http://localhost")["w"];
            Assert.False((bool)w["ok"]);
            Assert.Equal("Adres musi zaczynać się od wss:// albo ws://", (string)w["blad"]);
            Assert.Equal("ws://localhost:9/ws", (string)JsonNode.Parse(u.Ustawienia)["serwer"]);
            u.Zatrzymaj();
            // CONNECT_SERVER, passed through Srodowisko to the next start, takes precedence over
            // the saved setting: stan reports it, an empty ustaw-serwer reports it too and removes
            // serwer from the settings file.
            u.Srodowisko["CONNECT_SERVER"] = "wss://localhost:7/env";
            u.Start();
            Assert.Equal("wss://localhost:7/env", (string)u.Wywolaj("stan")["w"]["serwer"]);
            Assert.Equal("wss://localhost:7/env", (string)u.Wywolaj("ustaw-serwer", "")["w"]["serwer"]);
            Assert.Null(JsonNode.Parse(u.Ustawienia)["serwer"]);
        }

        [Fact]
        public void StaleHaslo_RegulySkrotAutostartHostIUkrywanie()
        {
            using var u = new Uruchomienie().Start();
            u.Online();
            // Fixed password rules, each with its own message: at least 8 characters (krotkie has
            // 7), not digits only, and no space at either end.
            Assert.Equal("Stałe hasło musi mieć co najmniej 8 znaków.", (string)u.Wywolaj("stale-haslo", "krotkie")["w"]["blad"]);
            Assert.StartsWith("Same cyfry", (string)u.Wywolaj("stale-haslo", "123456789")["w"]["blad"]);
            Assert.Equal("Hasło nie może zaczynać się ani kończyć spacją.", (string)u.Wywolaj("stale-haslo", " haslo123")["w"]["blad"]);
            var w = u.Wywolaj("stale-haslo", "dobre hasło 1")["w"];
            // Setting a fixed password also turns autostart on.
            Assert.True((bool)w["ok"]); Assert.True((bool)w["autostart"]);
            var s = JsonNode.Parse(u.Ustawienia)["staleHaslo"];
            // Recomputes the stored hash: PBKDF2 with SHA-256 over the UTF-8 password, with the
            // hex salt and iteration count from the settings, 32 bytes, compared as lowercase hex.
            var hash = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes("dobre hasło 1"), Convert.FromHexString((string)s["sol"]), (int)s["iteracje"], HashAlgorithmName.SHA256, 32);
            Assert.Equal(Convert.ToHexString(hash).ToLowerInvariant(), (string)s["skrot"]);
            // The quote before --autostart appears XML-escaped because Mono keeps registry values
            // in values.xml.
            Assert.Contains("JaltaRel Connect.exe&quot; --autostart", Run(u));
            // The restarted host gets LPC_STALE_HASLO in its environment, which the log records.
            Uruchomienie.Az(() => u.Log.Contains("LPC_STALE_HASLO present"), 15, "hosta ze stałym hasłem");
            // Closing the window only hides it: the X window becomes unmapped and the process
            // keeps running.
            u.Wywolaj("okno", "zamknij");
            Uruchomienie.Az(() => StanOkna() == "IsUnMapped", 10, "ukrycia okna");
            Assert.False(u.Proces.HasExited);
            // Removing the fixed password drops it from the settings but leaves the autostart
            // entry in place.
            Assert.False((bool)u.Wywolaj("stale-haslo-usun")["w"]["staleHaslo"]);
            Assert.Null(JsonNode.Parse(u.Ustawienia)["staleHaslo"]);
            Assert.Contains("--autostart", Run(u));
        }

        [Fact]
        public void Autostart_WpisWRejestrzeIUstawieniach()
        {
            using var u = new Uruchomienie().Start();
            Assert.True((bool)u.Wywolaj("autostart", true)["w"]["autostart"]);
            Assert.Contains("--autostart", Run(u));
            Assert.False((bool)u.Wywolaj("autostart", false)["w"]["autostart"]);
            Assert.DoesNotContain("--autostart", Run(u));
            Assert.False((bool)JsonNode.Parse(u.Ustawienia)["autostart"]);
        }

        [Fact]
        public void Kopiuj_TekstWSchowkuAPustySpacja()
        {
            using var u = new Uruchomienie().Start();
            // kopiuj replies true and puts the text, Polish letters included, on the X clipboard,
            // read back through xclip.
            Assert.True((bool)u.Wywolaj("kopiuj", "123 456 789 zażółć")["w"]);
            Uruchomienie.Az(() => Polecenie("xclip", "-o -selection clipboard") == "123 456 789 zażółć", 10, "tekstu w schowku");
            // Empty text is copied as a single space.
            u.Wywolaj("kopiuj", "");
            Uruchomienie.Az(() => Polecenie("xclip", "-o -selection clipboard") == " ", 10, "spacji w schowku");
        }

        [Fact]
        public void Ostatnie_RegulyIZapisPoRestarcie()
        {
            using var u = new Uruchomienie().Start();
            // With no list saved yet the reply is null.
            Assert.Null(u.Wywolaj("ostatnie")["w"]);
            // Twelve entries that exercise the list rules: a duplicate ID, a five-digit ID, a
            // non-numeric kiedy and eight more nine-digit IDs, 000000001 to 000000008.
            var lista = new object[] { new { id = "111222333", kiedy = 5 }, new { id = "12345", kiedy = 1 }, new { id = "111222333", kiedy = 9 }, new { id = "444555666", kiedy = "zle" } }
                .Concat(Enumerable.Range(1, 8).Select(i => new { id = "00000000" + i, kiedy = i })).ToArray();
            // The cast makes the whole array one call argument instead of spreading it over
            // params.
            Assert.True((bool)u.Wywolaj("ostatnie-zapisz", (object)lista)["w"]);
            // A value that is not a list is refused.
            Assert.False((bool)u.Wywolaj("ostatnie-zapisz", "111222333")["w"]);
            // The restart shows the saved list outlives the process.
            u.Zatrzymaj(); u.Start();
            var w = u.Wywolaj("ostatnie")["w"].AsArray();
            // Traced from the input: 12345 is dropped for not having nine digits, the second
            // 111222333 is dropped and the first (kiedy 5) kept, 444555666 stays with kiedy 0
            // because zle is not a number, and the reply holds 8 entries in input order.
            Assert.Equal(8, w.Count);
            Assert.Equal(new[] { "111222333", "444555666", "000000001" }, w.Take(3).Select(x => (string)x["id"]));
            Assert.Equal(new long[] { 5, 0, 1 }, w.Take(3).Select(x => (long)x["kiedy"]));
        }

        [Fact]
        public void Okno_WywolaniaDochodzaDoWinAZamknijKonczy()
        {
            using var u = new Uruchomienie().Start();
            u.Online();
            // The two max calls and two pelny calls must each produce a native window call on
            // stderr, matched below; each pelny call also emits okno-stan with the new state, so
            // the pair toggles true then false.
            u.Wywolaj("okno", "max");
            u.Wywolaj("okno", "max");
            u.Wywolaj("okno", "pelny");
            Assert.True((bool)u.Zdarzenie("okno-stan")["pelny"]);
            u.Wywolaj("okno", "pelny");
            Assert.False((bool)u.Zdarzenie("okno-stan")["pelny"]);
            // okno-krawedz with nw and okno-przesun each log a SendMessageW call, also matched
            // below.
            u.Wywolaj("okno-krawedz", "nw");
            u.Wywolaj("okno-przesun");
            // Each expected native call gets its own 5 second wait on the collected stderr.
            foreach (var l in new[] { @"ShowWindow\(0x\w+, 3\)", @"ShowWindow\(0x\w+, 9\)", @"SetWindowLongPtrW\(0x\w+, -16, 0x100b0000\)", @"SetWindowPos\(0x\w+, \(nil\), 0, 0, 1280, 1024", @"SendMessageW\(0x\w+, 0xa1, 0xd, 0\)", @"SendMessageW\(0x\w+, 0xa1, 0x2, 0\)" })
                Uruchomienie.Az(() => Regex.IsMatch(u.Bledy, l), 5, l);
            // Sent raw without an id, since the process ends instead of replying; the program
            // exits, and within 10 seconds no process of this run, the host included, remains.
            u.Wyslij("{\"m\":\"okno\",\"a\":[\"zamknij\"]}");
            Assert.True(u.Proces.WaitForExit(15000));
            Uruchomienie.Az(() => u.Procesy().Length == 0, 10, "końca hosta");
        }

        [Fact]
        public void Autostart_StartUkrytyZHostem()
        {
            // Started with --autostart, the program goes online but its window stays unmapped once
            // the log shows gotowe po.
            using var u = new Uruchomienie().Start(null, "--autostart");
            u.Online();
            Uruchomienie.Az(() => u.Log.Contains("gotowe po"), 15, "okna");
            Assert.Equal("IsUnMapped", StanOkna());
        }

        [Fact]
        public void Ustawienia_UszkodzoneNaBokIdZKluczemPoRestarcie()
        {
            using var u = new Uruchomienie();
            Directory.CreateDirectory(u.Dane);
            // A corrupt settings file written before the first start.
            File.WriteAllText(Path.Combine(u.Dane, "ustawienia.json"), "{zepsute");
            u.Start();
            var id = (string)u.Online()["id"];
            // The broken file is kept byte for byte under a name with the .uszkodzony- suffix, and
            // a new settings file with kluczId is written.
            Assert.Equal("{zepsute", File.ReadAllText(Directory.GetFiles(u.Dane, "ustawienia.json.uszkodzony-*").Single()));
            var klucz = (string)JsonNode.Parse(u.Ustawienia)["kluczId"];
            // After a restart the same kluczId yields the same ID.
            u.Zatrzymaj(); u.Start();
            Assert.Equal(id, (string)u.Online()["id"]);
            Assert.Equal(klucz, (string)JsonNode.Parse(u.Ustawienia)["kluczId"]);
        }

        [Fact]
        public void DaneElectrona_PrzeniesioneBezLockAPamiecPodrecznaUsunieta()
        {
            using var u = new Uruchomienie();
            var stare = Path.Combine(u.Dane, "Local Storage", "leveldb");
            Directory.CreateDirectory(stare); Directory.CreateDirectory(Path.Combine(u.Dane, "GPUCache"));
            // Old-layout Local Storage data with a LOCK file, plus a GPUCache folder, placed in
            // the data folder before the first start.
            File.WriteAllText(Path.Combine(stare, "000003.log"), "lista"); File.WriteAllText(Path.Combine(stare, "LOCK"), "");
            u.Start();
            var nowe = Path.Combine(u.Dane, "lokalne", "WebView2", "EBWebView", "Default", "Local Storage", "leveldb");
            // Local Storage is copied into the WebView2 profile under lokalne without LOCK;
            // GPUCache is deleted, which may take up to 40 seconds, and the original log file
            // stays where it was.
            Uruchomienie.Az(() => File.Exists(Path.Combine(nowe, "000003.log")), 15, "kopii Local Storage");
            Assert.False(File.Exists(Path.Combine(nowe, "LOCK")));
            Uruchomienie.Az(() => !Directory.Exists(Path.Combine(u.Dane, "GPUCache")), 40, "usunięcia GPUCache");
            Assert.True(File.Exists(Path.Combine(stare, "000003.log")));
        }

        [Fact]
        public void NieznaneWywolanie_Blad()
        {
            using var u = new Uruchomienie().Start();
            // An unknown method gets its error in blad at the top of the reply, not inside w.
            Assert.Equal("nieznane wywołanie: xyz", (string)u.Wywolaj("xyz")["blad"]);
        }
    }
}
