/*
 * Writes and reads Windows shortcut (.lnk) files by laying out the MS-SHLLINK binary format by
 * hand. Utworz builds the header and a LinkInfo block holding the target as both an ANSI and a
 * UTF-16 local path. It adds the description and working-directory strings and, optionally, a
 * property store with an AppUserModel ID, then writes the buffer to disk in one call. Cel walks
 * the same layout back: it checks the header, skips an ID list if present, and joins the local
 * base path with its suffix.
 */
using System;
using System.IO;
using System.Text;

namespace JaltaRel.Connect
{
    // Skróty .lnk (MS-SHLLINK) pisane i czytane bez COM, więc działa to także poza Windows.
    internal static class Skrot
    {
        public static void Utworz(string lnk, string cel, string folder, string opis, string aumid)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // nagłówek: HasLinkInfo|HasName|HasWorkingDir|IsUnicode, SW_SHOWNORMAL
            w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            // Flags 0x96 are 0x02, 0x04, 0x10 and 0x80. The 36 zero bytes are attributes, three
            // timestamps, file size and icon index, and the 12 after the show command are hot key
            // and reserved fields, giving the 0x4C bytes the first field claims.
            w.Write(0x96); w.Write(new byte[36]); w.Write(1); w.Write(new byte[12]);
            // LinkInfo: VolumeID, ścieżka ANSI, pusty sufiks, to samo w UTF-16
            byte[] ansi = Encoding.Default.GetBytes(cel + "\0"), uni = Encoding.Unicode.GetBytes(cel + "\0");
            // The LinkInfo header is 0x24 bytes and the VolumeID 0x11, so the ANSI path starts at
            // 0x35. With cel "C:\a" (5 ANSI bytes, 10 UTF-16 bytes), u is 59 and the block size is
            // 71.
            int a = 0x24 + 0x11, u = a + ansi.Length + 1;
            foreach (int x in new[] { u + uni.Length + 2, 0x24, 1, 0x24, a, 0, a + ansi.Length, u, u + uni.Length }) w.Write(x);
            // VolumeID: size 0x11, drive type 3, serial 0, and a label offset 0x10 that points at
            // the single zero byte, giving an empty label.
            w.Write(0x11); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            w.Write(ansi); w.Write((byte)0); w.Write(uni); w.Write((short)0);
            // Each string is a UTF-16 code-unit count with no terminator; null is written as
            // length 0, in the order the Name and WorkingDir flags require.
            foreach (string t in new[] { opis ?? "", folder ?? "" }) { w.Write((ushort)t.Length); w.Write(Encoding.Unicode.GetBytes(t)); }
            if (!string.IsNullOrEmpty(aumid))
            {
                // PropertyStoreDataBlock: System.AppUserModel.ID (pid 5) jako VT_LPWSTR, wyrównany do 4 bajtów
                byte[] id = Encoding.Unicode.GetBytes(aumid + "\0");
                // p rounds the terminated ID up to 4 bytes. v is the value size and m the storage
                // size, including its zero terminator; for "Ab", id is 6 bytes, p 8, v 25, m 53,
                // and the block is 65 bytes.
                int p = (id.Length + 3) & ~3, v = 17 + p, m = 28 + v;
                w.Write(m + 12); w.Write(unchecked((int)0xA0000009));
                w.Write(m); w.Write(0x53505331); w.Write(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3").ToByteArray());
                w.Write(v); w.Write(5); w.Write((byte)0); w.Write(0x1F); w.Write(aumid.Length + 1); w.Write(id); w.Write(new byte[p - id.Length]);
                w.Write(0); w.Write(0); // koniec wartości i magazynów
            }
            // A zero-size block ends the extra data, whether or not a property store was written.
            w.Write(0);
            File.WriteAllBytes(lnk, s.ToArray());
        }

        // Ścieżka docelowa skrótu albo null, gdy jej nie da się odczytać.
        public static string Cel(string lnk)
        {
            try
            {
                byte[] b = File.ReadAllBytes(lnk);
                if (I(b, 0) != 0x4C || BitConverter.ToString(b, 4, 16) != "01-14-02-00-00-00-00-00-C0-00-00-00-00-00-00-46") return null;
                int f = I(b, 0x14), i = 0x4C;
                if ((f & 1) != 0) i += 2 + BitConverter.ToUInt16(b, i);
                // Needs HasLinkInfo and the LinkInfo VolumeIDAndLocalBasePath flag; all offsets
                // below are relative to the LinkInfo start i.
                if ((f & 2) == 0 || (I(b, i + 8) & 1) == 0) return null;
                bool u = I(b, i + 4) >= 0x24;
                // The Unicode offsets exist only when the LinkInfo header is at least 0x24 bytes,
                // and are used only when nonzero.
                string cel = u && I(b, i + 0x1C) != 0 ? S(b, i + I(b, i + 0x1C), true) : S(b, i + I(b, i + 0x10), false);
                string sufiks = u && I(b, i + 0x20) != 0 ? S(b, i + I(b, i + 0x20), true) : S(b, i + I(b, i + 0x18), false);
                return cel.Length > 0 ? cel + sufiks : null;
            }
            catch { return null; }
        }

        private static int I(byte[] b, int i) { return BitConverter.ToInt32(b, i); }

        /// <summary>
        /// Scans to a zero byte, or to a zero pair at an even step for UTF-16; a truncated file
        /// runs past the end and the caller's catch returns null.
        /// </summary>
        private static string S(byte[] b, int i, bool u)
        {
            int k = i;
            while (b[k] != 0 || u && b[k + 1] != 0) k += u ? 2 : 1;
            return (u ? Encoding.Unicode : Encoding.Default).GetString(b, i, k - i);
        }
    }
}
