/*
 * Hosts a WebView2 page in a WinForms window that draws its own title bar and swaps JSON messages
 * with the page. Uruchom must run after construction: it creates the browser environment, applies
 * settings, injects the most.js script, locks navigation to the one page address and starts
 * loading it, and Gotowe fires on the first completed navigation. Page messages reach Wiadomosc,
 * which handles window commands itself, passes the rest to Obsluga and posts back a reply carrying
 * the request id, while Wyslij pushes events the other way. WndProc, OnHandleCreated and
 * UstawPelny together reshape the non-client area, restore the saved size, enforce the scaled
 * minimum and switch fullscreen, sharing the pelny and zmienny flags. Minimize and close requests
 * consult the Minimalizowanie and Zamykanie handlers first.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JaltaRel.Connect
{
    /// Obsługa wywołań ze strony: nazwa i argumenty, wynik (także Task) wraca do strony.
    internal delegate object Obsluga(string nazwa, object[] a);

    /// Okno programu z przeglądarką. Samo obsługuje tylko własny pasek tytułu
    /// i sterowanie oknem, resztę wiadomości przekazuje dalej.
    internal class Okno : Form
    {
        /// <summary>
        /// Page address. After normalising to an absolute URI it is the only navigation target
        /// allowed and the only message source accepted.
        /// </summary>
        readonly string strona;
        readonly string rodzaj;
        /// <summary>
        /// Resizable flag. It chooses the border style and the maximize box, and it gates maximize,
        /// fullscreen, edge resizing and the size handling in WndProc.
        /// </summary>
        readonly bool zmienny;
        /// <summary>
        /// Logical size before DPI scaling; Wysrodkuj multiplies it by Skala and adds frame widths.
        /// </summary>
        readonly Size rozmiar;
        /// <summary>
        /// Logical minimum size, scaled and enforced through WM_GETMINMAXINFO.
        /// </summary>
        readonly Size minimum;
        /// <summary>
        /// User data folder passed to CoreWebView2Environment.CreateAsync.
        /// </summary>
        readonly string daneWebView;
        /// <summary>
        /// Turns on dev tools and the default context menus.
        /// </summary>
        readonly bool dev;

        /// <summary>
        /// Receives every page call that is not a window command. While it is null, those calls are
        /// answered with a null result.
        /// </summary>
        public Obsluga Obsluga;
        /// <summary>
        /// Raised once, after the first NavigationCompleted.
        /// </summary>
        public event Action Gotowe;
        public event Action ZmianaStanu;
        /// <summary>
        /// A true result cancels a close started by the user.
        /// </summary>
        public event Func<bool> Zamykanie;
        /// <summary>
        /// A true result stops the window from minimizing.
        /// </summary>
        public event Func<bool> Minimalizowanie;

        /// <summary>
        /// Reads the Windows app theme. A value of 0 for AppsUseLightTheme means dark; a missing
        /// key, a non-integer value or an exception all give false.
        /// </summary>
        public static bool Ciemny()
        {
            try
            {
                using var klucz = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                object v = klucz?.GetValue("AppsUseLightTheme");
                return v is int i && i == 0;
            }
            catch { return false; }
        }

        readonly WebView2 widok = new WebView2();
        /// <summary>
        /// Raises the JSON size limit to 16 * 1024 * 1024 = 16777216 characters, for both incoming
        /// messages and outgoing replies.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// Ensures the first-navigation work, including Gotowe, runs once even when the page
        /// reloads.
        /// </summary>
        bool gotowe;
        bool pelny;
        /// <summary>
        /// Window state and outer bounds from just before fullscreen, restored by UstawPelny when
        /// fullscreen ends.
        /// </summary>
        FormWindowState stanPrzedPelnym;
        Rectangle granicePrzedPelnym;

        /// Prawda, gdy zamknięcie ma przejść bez pytania o zegar.
        public bool PozwolZamknac;

        /// <summary>
        /// Sets up only the form and the empty browser control; the browser itself starts in
        /// Uruchom.
        /// </summary>
        public Okno(string strona, string rodzaj, string tytul, Size rozmiar, Size minimum,
            bool zmienny, string daneWebView, bool dev)
        {
            this.strona = strona;
            this.rodzaj = rodzaj;
            this.zmienny = zmienny;
            this.rozmiar = rozmiar;
            this.minimum = minimum;
            this.daneWebView = daneWebView;
            this.dev = dev;

            Text = tytul;
            // Scaling is done by hand through Skala, so WinForms must not rescale the form.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = zmienny ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            MaximizeBox = zmienny;
            MinimizeBox = true;
            // Position and size are set later by Wysrodkuj.
            StartPosition = FormStartPosition.Manual;
            // The form and the browser share one background colour, so the area behind the page
            // matches the form before the page paints.
            Color tlo = Ciemny() ? Color.FromArgb(22, 25, 30) : Color.White;
            BackColor = tlo;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            widok.Dock = DockStyle.Fill;
            widok.DefaultBackgroundColor = tlo;
            Controls.Add(widok);
        }

        /// Uruchamia przeglądarkę. Zwraca, gdy okno jest gotowe do pokazania.
        public async Task Uruchom()
        {
            // Extensions are disabled where the runtime offers the property; the catch covers a
            // runtime that lacks it.
            var opcje = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
            try { opcje.AreBrowserExtensionsEnabled = false; } catch { }
            CoreWebView2Environment srodowisko =
                await CoreWebView2Environment.CreateAsync(null, daneWebView, opcje);
            // Reading Handle forces the control's native window to exist before the core is
            // attached to it.
            IntPtr _ = widok.Handle;
            await widok.EnsureCoreWebView2Async(srodowisko);

            var w = widok.CoreWebView2;
            CoreWebView2Settings u = w.Settings;

            // Wyłącza to, czego okno programu nie potrzebuje:
            Ustaw("AreDevToolsEnabled", () => u.AreDevToolsEnabled = dev);
            // Each setting goes through Ustaw, so a setting the installed runtime rejects is
            // logged and skipped and startup continues.
            Ustaw("AreDefaultContextMenusEnabled", () => u.AreDefaultContextMenusEnabled = dev);
            Ustaw("AreDefaultScriptDialogsEnabled", () => u.AreDefaultScriptDialogsEnabled = true);
            Ustaw("IsStatusBarEnabled", () => u.IsStatusBarEnabled = false);
            Ustaw("IsZoomControlEnabled", () => u.IsZoomControlEnabled = false);
            Ustaw("IsPinchZoomEnabled", () => u.IsPinchZoomEnabled = false);
            Ustaw("IsSwipeNavigationEnabled", () => u.IsSwipeNavigationEnabled = false);
            Ustaw("AreBrowserAcceleratorKeysEnabled", () => u.AreBrowserAcceleratorKeysEnabled = false);
            Ustaw("IsPasswordAutosaveEnabled", () => u.IsPasswordAutosaveEnabled = false);
            Ustaw("IsGeneralAutofillEnabled", () => u.IsGeneralAutofillEnabled = false);
            Ustaw("IsBuiltInErrorPageEnabled", () => u.IsBuiltInErrorPageEnabled = false);
            // The result is kept: if non-client region support could be enabled, the script gets
            // false for __PRZESUWANIE__, otherwise true.
            bool maska = Ustaw("IsNonClientRegionSupportEnabled", () => u.IsNonClientRegionSupportEnabled = true);

            string skrypt;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("most.js"))
            using (var r = new StreamReader(s))
                skrypt = r.ReadToEnd();
            // The quoted token is replaced with rodzaj in single quotes, so rodzaj "x" becomes
            // 'x'; the other two tokens become bare true or false literals.
            skrypt = skrypt
                .Replace("'__RODZAJ__'", "'" + rodzaj + "'")
                .Replace("__ROZMIAR__", zmienny ? "true" : "false")
                .Replace("__PRZESUWANIE__", maska ? "false" : "true");
            // The script runs at the creation of every document, so it is present again after a
            // reload.
            await w.AddScriptToExecuteOnDocumentCreatedAsync(skrypt);

            string adres = new Uri(strona).AbsoluteUri;
            // Every navigation except to adres, compared without regard to case, is cancelled. The
            // initial load and reloads pass because they use that same address.
            w.NavigationStarting += (o, e) =>
            {
                // Z nakładki nie da się nigdzie wyjść.
                if (!string.Equals(e.Uri, adres, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // No new window opens inside the browser. Only https links are handed to the shell's
            // default handler, others are dropped, and launch errors are ignored.
            w.NewWindowRequested += (o, e) =>
            {
                e.Handled = true;
                if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
                }
            };
            // Every permission request is denied and every download is cancelled.
            w.PermissionRequested += (o, e) => e.State = CoreWebView2PermissionState.Deny;
            w.DownloadStarting += (o, e) => e.Cancel = true;
            w.WebMessageReceived += Wiadomosc;
            // Runs on the first completion whatever e.IsSuccess says. The log line gives the time
            // since process start, so a process started 850 ms earlier logs "gotowe po 850 ms".
            w.NavigationCompleted += (o, e) =>
            {
                if (gotowe) return;
                gotowe = true;
                try
                {
                    Dziennik.Zapisz("okno: " + rodzaj + " gotowe po " +
                        (int)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds + " ms od startu");
                }
                catch { }
                if (Gotowe != null) Gotowe();
            };
            // Every failure is logged. A reload is tried only when the render process exited or
            // stopped responding.
            w.ProcessFailed += (o, e) =>
            {
                Dziennik.Zapisz("okno: proces WebView2 " + e.ProcessFailedKind + " (" + e.Reason + ")");
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    try { w.Reload(); } catch { }
                }
            };
            // Only starts the navigation; completion is reported through Gotowe.
            w.Navigate(adres);
        }

        /// <summary>
        /// Runs one setting assignment and reports whether it went through; a failure is logged
        /// with the setting name and exception type.
        /// </summary>
        static bool Ustaw(string nazwa, Action a)
        {
            try
            {
                a();
                return true;
            }
            catch (Exception ex)
            {
                Dziennik.Zapisz("okno: WebView2 bez ustawienia " + nazwa +
                    " (" + ex.GetType().Name + ")");
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Rozmowa z nakładką: te same wiadomości co w przeglądarce, a od nich
        // dochodzi jeszcze okno.

        async void Wiadomosc(object nadawca, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            try
            {
                // A message from any other source, or one that fails to parse, is dropped without
                // a reply.
                if (!string.Equals(e.Source, new Uri(strona).AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                    return;
                m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            }
            catch { return; }
            // A message needs an "m" key with the method name; without it nothing happens.
            if (m == null || !m.ContainsKey("m")) return;

            string metoda = Convert.ToString(m["m"]);
            object[] argumenty = new object[0];
            object tmp;
            // Arguments are taken only when "a" is a JSON array, which JavaScriptSerializer
            // returns as an ArrayList; anything else gives no arguments.
            if (m.TryGetValue("a", out tmp) && tmp is ArrayList) argumenty = ((ArrayList)tmp).ToArray();
            // With no "id" the call still runs, but no reply is posted.
            object id = null;
            m.TryGetValue("id", out id);

            object wynik = null;
            string blad = null;
            try
            {
                // Te dotyczą okna, a nie logiki.
                if (metoda == "okno") Steruj(argumenty.Length > 0 ? Convert.ToString(argumenty[0]) : "");
                else if (metoda == "okno-krawedz") ZmienRozmiar(argumenty.Length > 0 ? Convert.ToString(argumenty[0]) : "n");
                else if (metoda == "okno-przesun") Przesun();
                else if (metoda == "instalator:minimalizuj") Minimalizuj();
                else if (Obsluga != null)
                {
                    wynik = Obsluga(metoda, argumenty);
                    // A returned Task is awaited, and its result is read through reflection
                    // because its generic type is not known here. A plain Task's runtime type can
                    // still expose Result as a VoidTaskResult, which is turned into null.
                    Task zadanie = wynik as Task;
                    if (zadanie != null)
                    {
                        await zadanie;
                        PropertyInfo rezultat = zadanie.GetType().GetProperty("Result");
                        wynik = rezultat != null ? rezultat.GetValue(zadanie, null) : null;
                        if (wynik != null && wynik.GetType().FullName ==
                            "System.Threading.Tasks.VoidTaskResult") wynik = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller gets only the exception message; the log gets the full exception.
                blad = ex.Message;
                Dziennik.Zapisz("okno: " + metoda + ": " + ex);
            }

            // No reply once the window is disposed or the browser core is gone.
            if (id == null || IsDisposed || widok.CoreWebView2 == null) return;
            // Reply shape: {"m":"x","a":[1],"id":7} with a handler returning 5 gives
            // {"id":7,"w":5}, plus "blad" when the call threw.
            var z = new Dictionary<string, object> { { "id", id }, { "w", wynik } };
            if (blad != null) z["blad"] = blad;
            try { widok.CoreWebView2.PostWebMessageAsJson(json.Serialize(z)); } catch { }
        }

        // ------------------------------------------------------------------
        // Rozmowa z nakładką w drugą stronę: zdarzenia.

        public void Wyslij(string kanal, object dane)
        {
            // Calls from other threads are re-queued on the UI thread. Events sent before Uruchom
            // has created the core are dropped. The page receives {"e": kanal, "d": dane}.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => Wyslij(kanal, dane))); } catch { }
                return;
            }
            if (widok.CoreWebView2 == null) return;
            try { widok.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object> { { "e", kanal }, { "d", dane } })); } catch { }
        }

        // ------------------------------------------------------------------
        // Okno.

        public bool Maksymalne { get { return IsHandleCreated && Win.IsZoomed(Handle); } }
        /// <summary>
        /// Both state checks return false before the handle exists.
        /// </summary>
        public bool Zminimalizowane { get { return IsHandleCreated && Win.IsIconic(Handle); } }
        public bool PelnyEkran { get { return pelny; } }

        // Minimalizowanie najpierw pyta zegar, tak samo jak Alt+F4.
        public void Minimalizuj() { if (!DoZegara()) Win.ShowWindow(Handle, Win.SW_MINIMIZE); }
        /// <summary>
        /// A true result from the handler means the window went to the tray instead. With no handler
        /// attached, nothing is blocked.
        /// </summary>
        bool DoZegara() { var h = Minimalizowanie; return h != null && h(); }

        public void Przywroc() { Win.ShowWindow(Handle, Win.SW_RESTORE); }

        /// <summary>
        /// Accepts "min", "max", "pelny" and "zamknij" and ignores anything else. Maximize toggles
        /// and is ignored for fixed-size windows or in fullscreen.
        /// </summary>
        void Steruj(string co)
        {
            if (co == "min") Minimalizuj();
            else if (co == "max" && zmienny && !pelny) Win.ShowWindow(Handle, Maksymalne ? Win.SW_RESTORE : Win.SW_MAXIMIZE);
            else if (co == "pelny" && zmienny) UstawPelny(!pelny);
            else if (co == "zamknij") Close();
        }

        /// <summary>
        /// Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION lets the system drag the
        /// window as if its caption were pressed. This is disabled in fullscreen.
        /// </summary>
        void Przesun()
        {
            if (pelny) return;
            Win.ReleaseCapture();
            Win.SendMessage(Handle, Win.WM_NCLBUTTONDOWN, (IntPtr)Win.HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Only top edges are offered: "nw" maps to top-left, "ne" to top-right, and any other
        /// value to the top edge.
        /// </summary>
        void ZmienRozmiar(string kierunek)
        {
            if (!zmienny || pelny || Maksymalne) return;
            int ht = kierunek == "nw" ? Win.HTTOPLEFT : kierunek == "ne" ? Win.HTTOPRIGHT : Win.HTTOP;
            Win.ReleaseCapture();
            Win.SendMessage(Handle, Win.WM_NCLBUTTONDOWN, (IntPtr)ht, IntPtr.Zero);
        }

        /// <summary>
        /// Entering fullscreen records the state, restores a maximized window first so the saved
        /// bounds are the normal ones, strips the caption and thick frame, and covers the whole
        /// monitor bounds, not just the working area. Leaving reverses these steps.
        /// </summary>
        void UstawPelny(bool wl)
        {
            if (wl == pelny) return;
            long styl = (long)Win.GetWindowLongPtr(Handle, Win.GWL_STYLE);
            if (wl)
            {
                stanPrzedPelnym = Maksymalne ? FormWindowState.Maximized : FormWindowState.Normal;
                if (Maksymalne) Przywroc();
                Win.RECT r; Win.GetWindowRect(Handle, out r);
                granicePrzedPelnym = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                // pelny is set before the frame change, so the WM_NCCALCSIZE it triggers already
                // gives the whole window to the page.
                pelny = true;
                Win.SetWindowLongPtr(Handle, Win.GWL_STYLE, (IntPtr)(styl & ~(Win.WS_CAPTION | Win.WS_THICKFRAME)));
                Rectangle m = Screen.FromHandle(Handle).Bounds;
                Win.SetWindowPos(Handle, IntPtr.Zero, m.X, m.Y, m.Width, m.Height, Win.SWP_NOZORDER | Win.SWP_FRAMECHANGED);
            }
            else
            {
                // pelny is cleared first, so the frame change is measured with the normal border
                // rules.
                pelny = false;
                Win.SetWindowLongPtr(Handle, Win.GWL_STYLE, (IntPtr)(styl | Win.WS_CAPTION | Win.WS_THICKFRAME));
                Rectangle g = granicePrzedPelnym;
                Win.SetWindowPos(Handle, IntPtr.Zero, g.X, g.Y, g.Width, g.Height, Win.SWP_NOZORDER | Win.SWP_FRAMECHANGED);
                if (stanPrzedPelnym == FormWindowState.Maximized) Win.ShowWindow(Handle, Win.SW_MAXIMIZE);
            }
            ZglosStan();
        }

        /// <summary>
        /// A state event is sent only when the maximized state differs from the last one reported.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // If minimizing sent the window to the tray instead, the rest of the handling is skipped.
            if (Visible && Zminimalizowane && DoZegara()) return;
            if (Maksymalne != ostatnioMax) { ostatnioMax = Maksymalne; ZglosStan(); }
            UstawPamiec();
        }

        /// <summary>
        /// Last maximized state reported by OnResize.
        /// </summary>
        bool ostatnioMax;

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UstawPamiec();
        }

        /// Ukryte lub zminimalizowane okno prosi przeglądarkę o mniejsze zużycie pamięci.
        void UstawPamiec()
        {
            // Does nothing until Uruchom has created the core, and writes the level only when it
            // changes.
            if (widok.CoreWebView2 == null) return;
            var cel = !Visible || Zminimalizowane
                ? CoreWebView2MemoryUsageTargetLevel.Low
                : CoreWebView2MemoryUsageTargetLevel.Normal;
            try { if (widok.CoreWebView2.MemoryUsageTargetLevel != cel) widok.CoreWebView2.MemoryUsageTargetLevel = cel; } catch { }
        }

        void ZglosStan()
        {
            // Tells the page about the maximize and fullscreen state on channel "okno-stan", then
            // raises ZmianaStanu.
            Wyslij("okno-stan", new Dictionary<string, object> { { "max", Maksymalne }, { "pelny", pelny } });
            if (ZmianaStanu != null) ZmianaStanu();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user asks the tray handler. PozwolZamknac and closes from code
            // or from the system pass through without asking.
            if (!PozwolZamknac && e.CloseReason == CloseReason.UserClosing && Zamykanie != null && Zamykanie())
            {
                // Cancelling keeps the window open and skips the base closing handling.
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------------
        // Pomiary.

        float Skala
        {
            // Scale from the window's DPI over 96, never below 1: 144 DPI gives 1.5. Any failure
            // gives 1.
            get { try { return Math.Max(1f, Win.GetDpiForWindow(Handle) / 96f); } catch { return 1f; } }
        }

        /// <summary>
        /// Moves to the centre of the working area under the cursor, so the DPI read afterwards
        /// belongs to that monitor. It then scales the size, adds frames on both sides and at the
        /// top only, clamps to the area and centres: 800x600 at 1.5 with frames of 8 gives
        /// 1216x908.
        /// </summary>
        public void Wysrodkuj()
        {
            Rectangle obszar = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(obszar.Left + obszar.Width / 2, obszar.Top + obszar.Height / 2);
            float s = Skala;
            int ramkaBok = zmienny ? Win.Ramka(Handle, false) : 0;
            int ramkaGora = zmienny ? Win.Ramka(Handle, true) : 0;
            int szer = Math.Min((int)(rozmiar.Width * s) + 2 * ramkaBok, obszar.Width);
            int wys = Math.Min((int)(rozmiar.Height * s) + ramkaGora, obszar.Height);
            Bounds = new Rectangle(obszar.Left + (obszar.Width - szer) / 2, obszar.Top + (obszar.Height - wys) / 2, szer, wys);
        }

        /// <summary>
        /// Sets dark mode to match Ciemny, rounded corners, and a 1-pixel top frame extension for
        /// fixed-size windows. DWM errors are ignored.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Ciemny pasek tytułu, zaokrąglone rogi i cień.
            try
            {
                int ciemny = Ciemny() ? 1 : 0;
                Win.DwmSetWindowAttribute(Handle, Win.DWMWA_USE_IMMERSIVE_DARK_MODE, ref ciemny, 4);
                int rogi = Win.DWMWCP_ROUND;
                Win.DwmSetWindowAttribute(Handle, Win.DWMWA_WINDOW_CORNER_PREFERENCE, ref rogi, 4);
                Win.MARGINS m = new Win.MARGINS { Top = zmienny ? 0 : 1 };
                Win.DwmExtendFrameIntoClientArea(Handle, ref m);
            }
            catch { }
            // SWP_FRAMECHANGED forces a fresh WM_NCCALCSIZE, so the custom frame applies right
            // away without moving or resizing the window.
            Win.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, Win.SWP_NOMOVE | Win.SWP_NOSIZE | Win.SWP_NOZORDER | Win.SWP_NOACTIVATE | Win.SWP_FRAMECHANGED);
        }

        const int WM_WINDOWPOSCHANGED = 0x47;

        /// <summary>
        /// True when the previous WM_WINDOWPOSCHANGED found the window maximized or minimized.
        /// </summary>
        bool bylNienormalny;

        // Rozmiar narzucany oknu podczas obsługi WM_WINDOWPOSCHANGED, gdy wraca
        // ze stanu zmaksymalizowanego lub zminimalizowanego.
        Size wymuszony;

        protected override void WndProc(ref Message m)
        {
            // Zamknięcie z menu systemowego (Alt+F4) najpierw pyta zegar.
            if (m.Msg == Win.WM_SYSCOMMAND && ((long)m.WParam & 0xFFF0) == Win.SC_CLOSE && DoZegara())
            {
                m.Result = IntPtr.Zero;
                return;
            }

            // Po powrocie do zwykłego stanu okno dostaje z powrotem zapisany rozmiar.
            if (zmienny && m.Msg == WM_WINDOWPOSCHANGED)
            {
                // On the change from maximized or minimized back to normal, the restored size is
                // read from the window placement. It is held in wymuszony while base processing
                // runs and cleared in finally, even if that processing throws.
                bool nowyNorm = !Win.IsZoomed(Handle) && !Win.IsIconic(Handle);
                if (bylNienormalny && nowyNorm && !pelny)
                {
                    Win.WINDOWPLACEMENT wpL = new Win.WINDOWPLACEMENT
                    {
                        length = Marshal.SizeOf(typeof(Win.WINDOWPLACEMENT)),
                    };
                    if (Win.GetWindowPlacement(Handle, ref wpL))
                        wymuszony = new Size(wpL.normal.Right - wpL.normal.Left, wpL.normal.Bottom - wpL.normal.Top);
                }
                bylNienormalny = !nowyNorm;
                try { base.WndProc(ref m); }
                finally { wymuszony = Size.Empty; }
                return;
            }

            // Any size change reported in WM_WINDOWPOSCHANGING while wymuszony is set is rewritten
            // to that size, unless SWP_NOSIZE is set.
            if (zmienny && m.Msg == Win.WM_WINDOWPOSCHANGING && !wymuszony.IsEmpty)
            {
                var wp = (Win.WINDOWPOS)Marshal.PtrToStructure(m.LParam, typeof(Win.WINDOWPOS));
                if ((wp.flags & Win.SWP_NOSIZE) == 0 && (wp.cx != wymuszony.Width || wp.cy != wymuszony.Height))
                {
                    wp.cx = wymuszony.Width;
                    wp.cy = wymuszony.Height;
                    Marshal.StructureToPtr(wp, m.LParam, false);
                }
            }

            if (m.Msg == Win.WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                // Bez ramki cały obszar okna należy do strony.
                if (pelny || !zmienny) { m.Result = IntPtr.Zero; return; }

                Win.NCCALCSIZE_PARAMS p = (Win.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(Win.NCCALCSIZE_PARAMS));
                // Default handling sizes the side and bottom frames; the top is then put back so
                // no caption band remains. A maximized window's top moves down by Ramka, so a top
                // of 0 with Ramka 8 becomes 8.
                int gora = p.r0.Top;
                base.WndProc(ref m);
                p = (Win.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(Win.NCCALCSIZE_PARAMS));
                // Górna krawędź zostaje na miejscu; zmaksymalizowane okno odsuwa się o ramkę.
                p.r0.Top = gora + (Win.IsZoomed(Handle) ? Win.Ramka(Handle, true) : 0);
                Marshal.StructureToPtr(p, m.LParam, false);
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == Win.WM_GETMINMAXINFO && zmienny)
            {
                base.WndProc(ref m);
                var mm = (Win.MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(Win.MINMAXINFO));
                float s = Skala;
                // Minimum track size is the scaled minimum plus frames: 400x300 at 1.25 with
                // frames of 8 gives 516x383.
                mm.MinTrackSize.X = (int)(minimum.Width * s) + 2 * Win.Ramka(Handle, false);
                mm.MinTrackSize.Y = (int)(minimum.Height * s) + Win.Ramka(Handle, true);
                Marshal.StructureToPtr(mm, m.LParam, false);
                return;
            }

            if (m.Msg == Win.WM_DPICHANGED)
            {
                // The suggested rectangle from lParam is applied as it stands.
                Win.RECT r = (Win.RECT)Marshal.PtrToStructure(m.LParam, typeof(Win.RECT));
                Win.SetWindowPos(Handle, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, Win.SWP_NOZORDER | Win.SWP_NOACTIVATE);
                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);
        }

        /// Okno o stałym rozmiarze nie ma przycisku maksymalizacji.
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // For fixed-size windows this style bit is cleared from the creation parameters,
                // alongside MaximizeBox being false.
                if (!zmienny) p.Style &= ~0x10000;
                return p;
            }
        }
    }
}
