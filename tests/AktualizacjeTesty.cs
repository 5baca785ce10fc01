/*
 * Tests the update flow end to end against a local HTTP server and real signed files. The Podpisy
 * fixture, built once per class, makes a root CA, code-signing certificates and signed, unsigned
 * and altered copies of host.exe. Each test starts python3's http.server on a loopback port and
 * points the app at it and at the root. It then writes wersja.json, starts the app and waits for
 * aktualizacja events and log lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace JaltaRel.Connect.Tests
{
    /// Own root, certificates CN=JaltaRel and CN=Inny, and installers (copies of host.exe): signed by each,
    /// unsigned, and changed after signing. Made once for the class.
    public sealed class Podpisy : IDisposable
    {
        /// <summary>
        /// A new temporary directory per fixture, removed recursively in Dispose.
        /// </summary>
        public readonly string Katalog = Directory.CreateTempSubdirectory("lpc-podpisy-").FullName;
        public string Root => Path.Combine(Katalog, "root.pem");

        public Podpisy()
        {
            var psi = new ProcessStartInfo("bash") { WorkingDirectory = Katalog, RedirectStandardOutput = true, RedirectStandardError = true };
            // bash -c passes the next argument, host.exe, as $0, and -e stops at the first failing
            // tool. zmieniony.exe is the signed JaltaRel.exe with one byte at offset 2000
            // overwritten, so its hash no longer matches its signature.
            psi.ArgumentList.Add("-ec"); psi.ArgumentList.Add(@"
openssl req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.pem -days 2 -subj /CN=Root -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign
printf 'keyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n' > ext
for cn in JaltaRel Inny; do
  openssl req -newkey rsa:2048 -nodes -keyout $cn.key -out $cn.csr -subj /CN=$cn
  openssl x509 -req -in $cn.csr -CA root.pem -CAkey root.key -CAcreateserial -out $cn.pem -days 2 -extfile ext
  osslsigncode sign -certs $cn.pem -key $cn.key -in ""$0"" -out $cn.exe
done
cp ""$0"" bez.exe; cp JaltaRel.exe zmieniony.exe; printf X | dd of=zmieniony.exe bs=1 seek=2000 conv=notrunc");
            psi.ArgumentList.Add(Path.Combine(Uruchomienie.Folder, "host.exe"));
            using var p = Process.Start(psi);
            // Standard error is read asynchronously while standard output is drained, so neither
            // pipe can fill and stall the script before WaitForExit.
            var bledy = p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEnd(); p.WaitForExit();
            Assert.True(p.ExitCode == 0, "openssl/osslsigncode: " + bledy.Result);
        }

        public void Dispose() { try { Directory.Delete(Katalog, true); } catch (Exception) { } }
    }

    public sealed class AktualizacjeTesty : IClassFixture<Podpisy>, IDisposable
    {
        readonly Podpisy podpisy;
        readonly Uruchomienie u = new Uruchomienie();
        readonly string srv;
        readonly Process serwer;

        public AktualizacjeTesty(Podpisy p)
        {
            podpisy = p; srv = Path.Combine(u.Katalog, "srv"); Directory.CreateDirectory(srv);
            // Binding port 0 gets a free port from the system; the listener is stopped so python3
            // can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            serwer = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port} --directory {srv}") { RedirectStandardOutput = true, RedirectStandardError = true });
            // Polls until a TCP connection succeeds, so no request is made before the server
            // listens.
            Uruchomienie.Az(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 30, "serwera aktualizacji");
            u.Srodowisko["LPC_AKTUALIZACJE"] = $"http://127.0.0.1:{port}/";
            u.Srodowisko["WINTRUST_CAFILE"] = p.Root;
        }

        public void Dispose()
        {
            try { serwer.Kill(); serwer.WaitForExit(10000); } catch (Exception) { }
            u.Dispose();
        }

        /// wersja.json for the given version and installer (its SHA-256 unless another is given).
        void Wersja(string wersja, string plik, string sha = null)
        {
            var cel = Path.Combine(srv, plik);
            // The installer is copied only once per test, so a later call with another sha for the
            // same file leaves the served bytes unchanged.
            if (!File.Exists(cel)) File.Copy(Path.Combine(podpisy.Katalog, plik), cel);
            // Convert.ToHexString gives uppercase hex; a given sha, such as 64 zeros, replaces the
            // real hash.
            sha ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(cel)));
            File.WriteAllText(Path.Combine(srv, "wersja.json"), new JsonObject { ["wersja"] = wersja, ["plik"] = plik, ["sha256"] = sha, ["opis"] = "Poprawki" }.ToJsonString());
        }

        /// Starts the app (in a session if asked) and waits until its automatic check (4 s after start)
        /// has left the given line in the log; with no wersja.json yet that check fails quietly.
        void Start(string wpis = "aktualizacje: ", bool sesja = false) { u.Start(); if (sesja) u.Wywolaj("sesja", true); Uruchomienie.Az(() => u.Log.Contains(wpis), 90, "wpisu „" + wpis + "” w logu:\n" + u.Log); }

        /// <summary>
        /// Waits up to 60 for the next aktualizacja event whose stan is one of those given.
        /// </summary>
        JsonNode Akt(params string[] stany) => u.Zdarzenie("aktualizacja", d => stany.Contains((string)d["stan"]), 60);

        /// The manual check: "sprawdzam", then its answer.
        JsonNode Sprawdz() { u.Wywolaj("sprawdz-aktualizacje"); Akt("sprawdzam"); return Akt("dostepna", "aktualna", "blad"); }

        [Fact]
        public void SprawdzaPobieraUruchamiaInstalatorIKonczySie()
        {
            Start(); Wersja("1.0.1", "JaltaRel.exe");
            var d = Sprawdz();
            Assert.Equal(("dostepna", "1.0.1", "Poprawki"), ((string)d["stan"], (string)d["wersja"], (string)d["opis"]));
            u.Wywolaj("aktualizuj");
            Assert.Equal(0, (double)Akt("pobieram")["postep"]);
            Akt("instaluje");
            // The window is visible, so no --w-tle.
            var instalator = Path.Combine(u.Tmp, "JaltaRel.exe") + "\0--aktualizuj\0";
            Uruchomienie.Az(() => u.Polecenia().Any(c => c.EndsWith(instalator)), 30, "instalatora z --aktualizuj");
            Assert.True(u.Proces.WaitForExit(30000), "program się nie zakończył");
            // host.exe must also end once the app has exited.
            Uruchomienie.Az(() => !u.Polecenia().Any(c => c.Contains("host.exe")), 30, "końca host.exe");
        }

        [Fact]
        public void ZlaSumaKontrolnaToBladIPlikUsuniety()
        {
            // During a session the automatic download waits; a new checksum for the same version
            // then discards that file, and the click downloads again and rejects it.
            Wersja("1.0.1", "JaltaRel.exe");
            // With a session active, the automatic check downloads the file but waits instead of
            // installing, as the next assertion shows.
            Start("aktualizacja czeka: trwa połączenie", true);
            Assert.True(File.Exists(Path.Combine(u.Tmp, "JaltaRel.exe")));
            // Same version, checksum of zeros: the waiting download no longer matches.
            Wersja("1.0.1", "JaltaRel.exe", new string('0', 64));
            Assert.Equal("dostepna", (string)Sprawdz()["stan"]);
            u.Wywolaj("aktualizuj");
            Assert.Equal("Nie udało się pobrać aktualizacji.", (string)Akt("blad")["komunikat"]);
            Assert.Contains("suma kontrolna się nie zgadza", u.Log);
            Assert.False(File.Exists(Path.Combine(u.Tmp, "JaltaRel.exe")));
            Assert.False(u.Proces.HasExited);
        }

        [Fact]
        public void BrakPodpisuInnyPodpisującyIZmianaPoPodpisieToBlad()
        {
            Start();
            var zly = "brak podpisu albo podpis jest uszkodzony (0x800B01";
            // The unsigned and the altered file differ only in the last byte of the WinVerifyTrust
            // code; none of the three files may remain in Tmp.
            foreach (var (plik, powod) in new[] { ("bez.exe", zly + "00)"), ("Inny.exe", "podpisał „Inny”, a nie JaltaRel"), ("zmieniony.exe", zly + "0B)") })
            {
                Wersja("1.0.1", plik);
                Assert.Equal("dostepna", (string)Sprawdz()["stan"]);
                u.Wywolaj("aktualizuj");
                Assert.Equal("Nie udało się pobrać aktualizacji.", (string)Akt("blad")["komunikat"]);
                Assert.Contains("podpis instalatora: " + powod, u.Log);
                Assert.False(File.Exists(Path.Combine(u.Tmp, plik)), plik);
            }
            // No rejected installer reached the install step.
            Assert.DoesNotContain("instaluję", u.Log);
            Assert.False(u.Proces.HasExited);
        }

        [Fact]
        public void NiedawnoNieudanaSamaNiePobieraAleRecznieJestDostepna()
        {
            Directory.CreateDirectory(Path.Combine(u.Dane, "lokalne"));
            // The record holds the version, a time five hours ago in round-trip format, and a
            // reason; the automatic check then reports dostepna without downloading.
            File.WriteAllText(Path.Combine(u.Dane, "lokalne", "aktualizacja-nieudana.txt"), "1.0.1\n" + DateTime.UtcNow.AddHours(-5).ToString("o") + "\nbrak WebView2\n");
            Wersja("1.0.1", "JaltaRel.exe");
            Start("aktualizacja 1.0.1 niedawno się nie udała");
            Akt("dostepna");
            Assert.DoesNotContain("pobrana", u.Log);
            Assert.False(File.Exists(Path.Combine(u.Tmp, "JaltaRel.exe")));
            Assert.Equal("dostepna", (string)Sprawdz()["stan"]);
        }

        [Fact]
        public void PorownanieWersji()
        {
            Start();
            var d = Sprawdz();
            // With no wersja.json served yet, the first check fails.
            Assert.Equal(("blad", "Nie udało się sprawdzić aktualizacji."), ((string)d["stan"], (string)d["komunikat"]));
            foreach (var (wersja, stan) in new[] { ("1.0", "aktualna"), ("0.9.9", "aktualna"), ("1.0.0.9", "aktualna"), ("1.0.1", "dostepna"), ("1.a.1", "dostepna") })
            {
                Wersja(wersja, "JaltaRel.exe");
                Assert.True(stan == (string)Sprawdz()["stan"], wersja + " ≠ " + stan);
            }
        }
    }
}
