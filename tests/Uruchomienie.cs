/*
 * Each instance owns one temp folder with dane, home and tmp subfolders and can start the built
 * program under mono several times in it, so data survives restarts. Stdout lines that parse as
 * JSON objects go to a shared queue; Wywolaj and Zdarzenie wait on it under a lock and each take
 * out the first matching message, so replies and events are consumed once and in any order. Stderr
 * is collected for checks and timeout messages. Processes of the run are found by the TMPDIR in
 * their environment, which is how Dispose also ends children the program started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaltaRel.Connect.Tests
{
    /// Starts the built program as a user would (mono, own LPC_DANE, HOME and TMPDIR), talks to the
    /// page stand-in over standard input and output, and ends it with its host.exe.
    public sealed class Uruchomienie : IDisposable
    {
        public static readonly string Repo = Znajdz();
        public static readonly string Folder = Path.Combine(Repo, "src", "bin", "Debug", "net48");
        public static readonly string Exe = Path.Combine(Folder, "JaltaRel Connect.exe");

        /// <summary>
        /// Walks up from the test binaries to the first folder holding the project file under src.
        /// </summary>
        static string Znajdz()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "src", "JaltaRel.Connect.csproj"))) d = d.Parent;
            return d.FullName;
        }

        /// <summary>
        /// Dane is not created here; the program creates it, or a test does when it seeds files.
        /// </summary>
        public readonly string Katalog, Dane, Home, Tmp;
        public Process Proces;
        /// <summary>
        /// Parsed stdout messages not yet taken by a wait; guarded by locking the list itself,
        /// which is also the monitor Czekaj waits on.
        /// </summary>
        readonly List<JsonObject> wiadomosci = new List<JsonObject>();
        readonly StringBuilder bledy = new StringBuilder();
        /// <summary>
        /// Extra environment applied after the fixed variables, so an entry overrides them; it
        /// persists for every later Start.
        /// </summary>
        public readonly Dictionary<string, string> Srodowisko = new Dictionary<string, string>();
        /// <summary>
        /// Call id counter, incremented atomically so each reply can be matched to its call.
        /// </summary>
        int id;

        public Uruchomienie(string katalog = null)
        {
            Katalog = katalog ?? Directory.CreateTempSubdirectory("lpc-test-").FullName;
            Dane = Path.Combine(Katalog, "dane"); Home = Path.Combine(Katalog, "home"); Tmp = Path.Combine(Katalog, "tmp");
            Directory.CreateDirectory(Home); Directory.CreateDirectory(Tmp);
        }

        public string Log => File.Exists(Path.Combine(Tmp, "jaltarel-connect-app.log")) ? File.ReadAllText(Path.Combine(Tmp, "jaltarel-connect-app.log")) : "";
        public string Bledy { get { lock (bledy) return bledy.ToString(); } }
        public string Ustawienia => File.ReadAllText(Path.Combine(Dane, "ustawienia.json"));

        /// Values of an HKCU key as Mono keeps them under HOME ("" when the key has none).
        public string Rejestr(string klucz)
        {
            var p = Path.Combine(Home, ".mono", "registry", "CurrentUser", klucz.ToLowerInvariant(), "values.xml");
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        public Uruchomienie Start(string exe = null, params string[] argumenty)
        {
            // Messages from a previous process are dropped so they cannot answer this run's waits.
            wiadomosci.Clear();
            var psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(exe ?? Exe);
            foreach (var a in argumenty) psi.ArgumentList.Add(a);
            psi.Environment["LPC_DANE"] = Dane; psi.Environment["HOME"] = Home; psi.Environment["TMPDIR"] = Tmp;
            // Executables in the repository's stubs folder are found before the system's.
            psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            foreach (var p in Srodowisko) psi.Environment[p.Key] = p.Value;
            Proces = Process.Start(psi);
            Proces.OutputDataReceived += (o, e) =>
            {
                if (e.Data == null) return;
                // Lines that are not JSON, or JSON that is not an object, are skipped; each kept
                // message wakes every waiter.
                try { var j = JsonNode.Parse(e.Data) as JsonObject; if (j != null) lock (wiadomosci) { wiadomosci.Add(j); Monitor.PulseAll(wiadomosci); } } catch (JsonException) { }
            };
            Proces.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (bledy) bledy.AppendLine(e.Data); };
            Proces.BeginOutputReadLine(); Proces.BeginErrorReadLine();
            return this;
        }

        public void Wyslij(string linia) { Proces.StandardInput.WriteLine(linia); Proces.StandardInput.Flush(); }

        /// Sends a page call and waits for its reply ({"id","w"} or {"id","blad"}).
        public JsonObject Wywolaj(string m, params object[] a)
        {
            int n = Interlocked.Increment(ref id);
            // The arguments go as the array a; a single array argument must be cast to object to
            // avoid being spread over params.
            Wyslij(JsonSerializer.Serialize(new Dictionary<string, object> { { "m", m }, { "a", a }, { "id", n } }));
            return Czekaj(j => j["id"]?.GetValue<int>() == n, 60, "odpowiedzi na " + m);
        }

        /// Waits for an event on a channel whose data meets the condition.
        public JsonNode Zdarzenie(string kanal, Func<JsonNode, bool> warunek = null, int sekund = 30) =>
            Czekaj(j => (string)j["e"] == kanal && (warunek == null || warunek(j["d"])), sekund, "zdarzenia " + kanal)["d"];

        public JsonObject Czekaj(Func<JsonObject, bool> warunek, int sekund, string co)
        {
            var koniec = DateTime.UtcNow.AddSeconds(sekund);
            lock (wiadomosci)
                while (true)
                {
                    var j = wiadomosci.FirstOrDefault(warunek);
                    // Matched messages are removed so a later wait cannot take them again.
                    if (j != null) { wiadomosci.Remove(j); return j; }
                    // The timeout message carries the app log and stderr.
                    if (DateTime.UtcNow > koniec) throw new TimeoutException("brak " + co + "; log:\n" + Log + "\nstderr:\n" + Bledy);
                    // Releases the lock while waiting; a new message or the 200 ms limit rechecks
                    // the queue and the deadline.
                    Monitor.Wait(wiadomosci, 200);
                }
        }

        public static void Az(Func<bool> warunek, int sekund, string co)
        {
            var koniec = DateTime.UtcNow.AddSeconds(sekund);
            // Polls every 200 ms until the condition holds or the deadline passes.
            while (!warunek()) { if (DateTime.UtcNow > koniec) throw new TimeoutException("nie doczekałem się: " + co); Thread.Sleep(200); }
        }

        /// The app's own status event with the host's ID and password.
        public JsonNode Online() => Zdarzenie("status", d => (string)d["stan"] == "online");

        /// Every process started for this run: they all carry its TMPDIR.
        public Process[] Procesy() => Process.GetProcesses().Where(p =>
        {
            // environ is NUL-separated, so the trailing NUL makes the TMPDIR value match whole;
            // processes that vanish or can't be read are left out.
            try { return File.ReadAllText("/proc/" + p.Id + "/environ").Contains("TMPDIR=" + Tmp + "\0"); } catch (Exception) { return false; }
        }).ToArray();

        /// Their command lines, arguments separated by NUL.
        public string[] Polecenia() => Procesy().Select(p => { try { return File.ReadAllText("/proc/" + p.Id + "/cmdline"); } catch (Exception) { return ""; } }).ToArray();

        public void Zatrzymaj()
        {
            if (Proces == null) return;
            // Kill(true) ends the whole process tree; an InvalidOperationException from the kill
            // or the wait is ignored.
            try { Proces.Kill(true); Proces.WaitForExit(10000); } catch (InvalidOperationException) { }
            Proces = null;
        }

        public void Dispose()
        {
            Zatrzymaj();
            // host.exe and installers started by the program are ended too.
            foreach (var p in Procesy()) try { p.Kill(true); } catch (Exception) { }
            // The temp folder goes last, after every process that could hold files in it is
            // killed; failures are ignored.
            try { Directory.Delete(Katalog, true); } catch (Exception) { }
        }
    }
}
