// Stand-in for host.exe, the remote-desktop helper (it lets other machines command this one): not rebuilt.
// It writes an ID and a fresh password to the ID file, reports itself online with no sessions and
// waits until it is killed; it does not connect anywhere.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

static class Host
{
    static string Arg(string[] a, string nazwa)
    {
        int i = Array.IndexOf(a, nazwa);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    static string Cyfry(RandomNumberGenerator rng, int n, bool odJedynki)
    {
        var b = new byte[n]; rng.GetBytes(b);
        var s = new char[n];
        for (int i = 0; i < n; i++) s[i] = (char)('0' + (i == 0 && odJedynki ? 1 + b[i] % 9 : b[i] % 10));
        return new string(s);
    }

    static void Main(string[] a)
    {
        string serwer = Arg(a, "-server"), plik = Arg(a, "-idfile"), id = Arg(a, "-id");
        using (var rng = RandomNumberGenerator.Create())
        {
            if (id == null || id.Length != 9) id = Cyfry(rng, 9, true);
            string haslo = Cyfry(rng, 6, false);
            if (plik != null) File.WriteAllText(plik, "{\"id\":\"" + id + "\",\"pass\":\"" + haslo + "\"}");
        }
        Console.Error.WriteLine("host (stand-in): server " + serwer + ", LPC_STALE_HASLO " +
            (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LPC_STALE_HASLO")) ? "absent" : "present") + ", LPC_KLUCZ_ID " +
            (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LPC_KLUCZ_ID")) ? "absent" : "present"));
        Console.WriteLine("STATUS online");
        Console.WriteLine("SESSIONS 0");
        Thread.Sleep(Timeout.Infinite);
    }
}
