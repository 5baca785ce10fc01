/*
 * Declares Win32 message, style, position and DWM constants, their structures and imports from
 * user32, dwmapi, shell32 and kernel32, plus three helpers. Ramka returns frame thickness at the
 * window's own DPI. DolaczDoZadania creates a single job object on first success, keeps it in a
 * static field, and marks it to kill its processes when its last handle closes; each given process
 * is then assigned to it, and failures are logged rather than thrown. SciezkaProcesu opens a
 * process with limited query rights and returns its image path, closing the handle either way.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace JaltaRel.Connect
{
    /// Wywołania Windows, których nie daje Windows Forms.
    internal static class Win
    {
        const string U = "user32.dll", K = "kernel32.dll";

        public const int WM_GETMINMAXINFO = 0x24, WM_WINDOWPOSCHANGING = 0x46, WM_NCCALCSIZE = 0x83,
            WM_NCLBUTTONDOWN = 0xA1, WM_SYSCOMMAND = 0x112, WM_DPICHANGED = 0x2E0;
        public const int SC_CLOSE = 0xF060, HTCAPTION = 2, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;
        public const int SW_MAXIMIZE = 3, SW_MINIMIZE = 6, SW_RESTORE = 9;
        public const int GWL_STYLE = -16, WS_CAPTION = 0xC00000, WS_THICKFRAME = 0x40000;
        public const int SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOZORDER = 4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;
        /// <summary>
        /// Kept private because only Ramka uses these metric indices.
        /// </summary>
        const int SM_CXFRAME = 32, SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92;

        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Unlike RECT, MARGINS orders Left, Right, Top, Bottom, matching the native structure, so
        /// the fields must not be reordered to look alike.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct MARGINS { public int Left, Right, Top, Bottom; }
        /// <summary>
        /// Win32 requires length to hold the structure size before GetWindowPlacement is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT { public int length, flags, showCmd; public POINT min, max; public RECT normal; }
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPOS { public IntPtr hwnd, hwndInsertAfter; public int x, y, cx, cy, flags; }
        [StructLayout(LayoutKind.Sequential)]
        public struct NCCALCSIZE_PARAMS { public RECT r0, r1, r2; public IntPtr lppos; }
        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO { public POINT Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }

        [DllImport(U, ExactSpelling = true)] public static extern bool ShowWindow(IntPtr okno, int polecenie);
        [DllImport(U, ExactSpelling = true)] public static extern bool IsZoomed(IntPtr okno);
        [DllImport(U, ExactSpelling = true)] public static extern bool IsIconic(IntPtr okno);
        [DllImport(U, ExactSpelling = true)] public static extern bool ReleaseCapture();
        [DllImport(U, EntryPoint = "SendMessageW", ExactSpelling = true)]
        public static extern IntPtr SendMessage(IntPtr okno, int wiad, IntPtr w, IntPtr l);
        [DllImport(U, EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
        public static extern IntPtr GetWindowLongPtr(IntPtr okno, int indeks);
        [DllImport(U, EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
        public static extern IntPtr SetWindowLongPtr(IntPtr okno, int indeks, IntPtr wartosc);
        [DllImport(U, ExactSpelling = true)]
        public static extern bool SetWindowPos(IntPtr okno, IntPtr po, int x, int y, int cx, int cy, int flagi);
        [DllImport(U, ExactSpelling = true)] public static extern bool GetWindowRect(IntPtr okno, out RECT r);
        [DllImport(U, ExactSpelling = true)] public static extern bool GetWindowPlacement(IntPtr okno, ref WINDOWPLACEMENT p);
        [DllImport(U, ExactSpelling = true)] public static extern int GetDpiForWindow(IntPtr okno);
        [DllImport(U, ExactSpelling = true)] static extern int GetSystemMetricsForDpi(int co, int dpi);
        [DllImport(U, ExactSpelling = true)] public static extern bool SetForegroundWindow(IntPtr okno);
        [DllImport(U, ExactSpelling = true)] public static extern bool AllowSetForegroundWindow(int pid);

        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr okno, int atrybut, ref int wartosc, int rozmiar);
        [DllImport("dwmapi.dll")] public static extern int DwmExtendFrameIntoClientArea(IntPtr okno, ref MARGINS m);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        // JOBOBJECT_EXTENDED_LIMIT_INFORMATION; potrzebne tylko LimitFlags.
        [StructLayout(LayoutKind.Sequential)]
        struct LIMITY
        {
            public long CzasProcesu, CzasZadania; public int LimitFlags;
            public UIntPtr MinRoboczy, MaxRoboczy; public int Procesy; public UIntPtr Koligacja; public int Priorytet, Klasa;
            public long Io1, Io2, Io3, Io4, Io5, Io6;
            public UIntPtr PamiecProcesu, PamiecZadania, SzczytProcesu, SzczytZadania;
        }
        [DllImport(K, EntryPoint = "CreateJobObjectW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateJobObject(IntPtr atrybuty, string nazwa);
        [DllImport(K, SetLastError = true)] static extern bool SetInformationJobObject(IntPtr zadanie, int klasa, ref LIMITY l, int rozmiar);
        [DllImport(K, SetLastError = true)] static extern bool AssignProcessToJobObject(IntPtr zadanie, IntPtr proces);
        [DllImport(K)] static extern IntPtr OpenProcess(int dostep, bool dziedzicz, int pid);
        [DllImport(K, EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr proces, int flagi, StringBuilder sciezka, ref int rozmiar);
        [DllImport(K)] static extern bool CloseHandle(IntPtr uchwyt);

        /// Ramka do zmiany rozmiaru z dopełnieniem, w pikselach przy DPI okna: boczna albo górna.
        public static int Ramka(IntPtr okno, bool gora)
        {
            int dpi = GetDpiForWindow(okno);
            // Both metrics are requested at the window's DPI, so the result follows the monitor
            // the window is on. The padded border is added to both the side and the top value.
            return GetSystemMetricsForDpi(gora ? SM_CYFRAME : SM_CXFRAME, dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
        }

        /// <summary>
        /// This class never closes the handle, so the job lasts until the process ends. Windows
        /// then closes it, and the kill flag ends every assigned process.
        /// </summary>
        static IntPtr zadanie;

        /// Dołącza proces do zadania, które Windows zamyka razem z programem, więc host.exe kończy się z nim.
        public static void DolaczDoZadania(IntPtr proces)
        {
            try
            {
                // If creation or setting the limit throws, zadanie stays zero and a later call
                // tries again.
                if (zadanie == IntPtr.Zero)
                {
                    IntPtr z = CreateJobObject(IntPtr.Zero, null);
                    // All other fields are zero, so no other limit is set.
                    var l = new LIMITY { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
                    // 9: JobObjectExtendedLimitInformation
                    if (z == IntPtr.Zero || !SetInformationJobObject(z, 9, ref l, Marshal.SizeOf(l))) throw new Win32Exception();
                    zadanie = z;
                }
                // Failure is only logged, so the caller continues with the process outside the
                // job.
                if (!AssignProcessToJobObject(zadanie, proces)) throw new Win32Exception();
            }
            catch (Exception e) { Dziennik.Zapisz("zadanie dla host.exe: " + e.Message); }
        }

        /// Pełna ścieżka pliku procesu albo null.
        public static string SciezkaProcesu(int pid)
        {
            try
            {
                // Limited query rights are enough for the image name and are granted for more
                // processes than full query rights.
                IntPtr p = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
                if (p == IntPtr.Zero) return null;
                try
                {
                    var s = new StringBuilder(1024);
                    // n goes in as the buffer size in characters and comes back as the length
                    // written; a path longer than 1024 makes the call fail and gives null.
                    int n = s.Capacity;
                    return QueryFullProcessImageName(p, 0, s, ref n) ? s.ToString() : null;
                }
                finally { CloseHandle(p); }
            }
            catch { return null; }
        }
    }
}
