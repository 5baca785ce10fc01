/*
 * Checks an installer's Authenticode signature with WinVerifyTrust, then requires the signing
 * certificate's simple name to be exactly JaltaRel. Sprawdz copies the path and a file-info
 * structure into unmanaged memory. It runs the verify action, then closes the verifier's state
 * with a second call, and only then reads the signer's certificate from the file. It returns null
 * on success and a Polish reason otherwise; an exception also becomes a reason, and both buffers
 * are freed in every case.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace JaltaRel.Connect
{
    /// Sprawdza podpis Authenticode pobranego instalatora.
    internal static class Podpis
    {
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_FILE_INFO { public int cbStruct; public IntPtr pcwszFilePath, hFile, pgKnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
            public int dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
            public int dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
            public int dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(IntPtr okno, ref Guid akcja, ref WINTRUST_DATA dane);

        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        static Guid V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// Null, gdy plik ma ważny podpis JaltaRel, inaczej powód po polsku.
        public static string Sprawdz(string plik)
        {
            IntPtr sciezka = IntPtr.Zero, info = IntPtr.Zero;
            try
            {
                sciezka = Marshal.StringToHGlobalUni(plik);
                // cbStruct must hold the marshalled size so WinVerifyTrust knows which layout it
                // got; the same value sizes the buffer allocated next.
                var f = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = sciezka };
                info = Marshal.AllocHGlobal(f.cbStruct);
                Marshal.StructureToPtr(f, info, false);
                // WTD_UI_NONE, WTD_REVOKE_WHOLECHAIN, WTD_CHOICE_FILE, WTD_STATEACTION_VERIFY
                var d = new WINTRUST_DATA
                {
                    cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2, fdwRevocationChecks = 1, dwUnionChoice = 1, pFile = info, dwStateAction = 1
                };
                int wynik = WinVerifyTrust(IntPtr.Zero, ref V2, ref d);
                // The close call runs even when verification failed, releasing the state the
                // verify step left in hWVTStateData.
                d.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                WinVerifyTrust(IntPtr.Zero, ref V2, ref d);
                // Any nonzero result is a failure, shown as eight hex digits; for example
                // -2146762496 prints as 800B0100.
                if (wynik != 0) return "brak podpisu albo podpis jest uszkodzony (0x" + wynik.ToString("X8") + ")";

                // Only reached after a valid chain; the comparison is exact and case-sensitive, so
                // a certificate named jaltarel is rejected.
                string kto = new X509Certificate2(X509Certificate.CreateFromSignedFile(plik)).GetNameInfo(X509NameType.SimpleName, false);
                return kto == "JaltaRel" ? null : "podpisał „" + kto + "”, a nie JaltaRel";
            }
            catch (Exception e) { return "nie mogę sprawdzić podpisu: " + e.Message; }
            finally { Marshal.FreeHGlobal(info); Marshal.FreeHGlobal(sciezka); }
        }
    }
}
