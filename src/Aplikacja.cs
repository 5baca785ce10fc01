/*
 * Runs the desktop side of a remote-access tool as a single-instance WinForms process. It shows a
 * web-based window, supervises a helper host.exe and keeps its settings in a JSON file. Uruchom
 * resolves the data folders and takes a named mutex; a second copy only signals an event that
 * brings the first window forward. It then loads settings, wires the window's calls to Obsluga,
 * starts the host and schedules the update timers before entering the message loop. The host gets
 * its server and ID as arguments and its secrets through environment variables. Its stdout drives
 * status and session counts, and a UI timer polls the ID/password file it writes. Shared static
 * state is changed on the UI thread: background callbacks go through NaUI, and delays use WinForms
 * timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JaltaRel.Connect {
  static class Aplikacja {
    const string DOMYSLNY_SERWER="wss://connect.jaltarel.example:5938/ws";
    const string AKTUALIZACJE="https://aktualizacje.jaltarel.example/connect/";
    /// <summary>
    /// PBKDF2-SHA256 iteration count for the fixed password; it is stored with each hash and passed
    /// to the host inside LPC_STALE_HASLO, so the count that produced a given hash always travels
    /// with it.
    /// </summary>
    const int ITERACJE_HASLA=300000;
    const string NAZWA="JaltaRel Connect";
    /// <summary>
    /// Per-user Run key; the value written there adds --autostart, which sets W_TLE so the program
    /// starts hidden in the tray.
    /// </summary>
    const string KLUCZ_RUN=@"Software\Microsoft\Windows\CurrentVersion\Run";

    static Okno okno;
    static SynchronizationContext ui;
    static Process host;
    static Dictionary<string,object> hostInfo;
    static string plikId;
    /// <summary>
    /// konczenie is set once shutdown begins and stops restarts and UI posts; szybkiRestart is a
    /// one-shot flag that makes the next host restart wait 800 ms instead of 3000 ms.
    /// </summary>
    static bool konczenie,szybkiRestart;
    /// <summary>
    /// Holds "stan" and optionally "komunikat"; UstawStatus replaces the whole dictionary rather
    /// than editing it.
    /// </summary>
    static Dictionary<string,object> status=new Dictionary<string,object>{{"stan","laczenie"}};

    /// <summary>
    /// aktualizacja holds the newest version announced by the server (wersja, plik, sha256, opis),
    /// or null when none is newer.
    /// </summary>
    static Dictionary<string,object> aktualizacja,ustawienia=new Dictionary<string,object>();
    static readonly bool W_TLE=Program.Ma("--autostart");
    static readonly JavaScriptSerializer json=new JavaScriptSerializer();
    /// <summary>
    /// sesjeHosta comes from the host's SESSIONS lines and sesjaKontrolera from the page's "sesja"
    /// call; either one makes Zajety true and holds back automatic installs.
    /// </summary>
    static int sesjeHosta;
    static bool sesjaKontrolera;
    /// <summary>
    /// Set while the installer is being launched so a second Zainstaluj call returns at once.
    /// </summary>
    static bool instaluje;
    static bool Zajety{get{return sesjeHosta>0||sesjaKontrolera;}}

    // ——— dziennik ———

    static void Log(string t){ Dziennik.Zapisz(t); }

    // ——— ustawienia ———

    static string PlikUstawien{get{return Path.Combine(daneFolder,"ustawienia.json");}}

    /// <summary>
    /// Starts from an empty dictionary, so a missing file gives defaults. Up to 5 reads are tried
    /// 300 ms apart; a missing file or folder returns immediately.
    /// </summary>
    static void WczytajUstawienia(){
      ustawienia=new Dictionary<string,object>();
      if(!File.Exists(PlikUstawien))return;
      string txt=null;
      for(int i=0;i<5&&txt==null;i++){
        try{ txt=File.ReadAllText(PlikUstawien,Encoding.UTF8); }
        catch(FileNotFoundException){ return; }
        catch(DirectoryNotFoundException){ return; }
        catch(Exception e){ Log("odczyt ustawień: "+e.Message); Thread.Sleep(300); }
      }
      // Antywirus albo inna kopia trzyma plik na wyłącznym prawie: inaczej przy następnym zapisie skasowalibyśmy stałe hasło, klucz komputera i ID.
      if(txt==null){ bezZapisu=true; Log("ustawienia: nie mogę ich przeczytać, nie będę ich nadpisywać"); return; }
      // A file containing JSON null gives an empty dictionary. A parse failure keeps a timestamped
      // copy of the bad file and starts empty, and bezZapisu stays false, so the next save
      // replaces the corrupt file.
      try{ ustawienia=json.Deserialize<Dictionary<string,object>>(txt)??new Dictionary<string,object>(); }
      catch(Exception e){ var kopia=PlikUstawien+".uszkodzony-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"); try{File.Copy(PlikUstawien,kopia,true);}catch{} Log("ustawienia: uszkodzony plik ("+e.Message+"), kopia: "+kopia); ustawienia=new Dictionary<string,object>(); }
    }

    // Zapis do pliku obok i zmiana nazwy: nie zostanie plik wpół zapisany.
    static bool ZapiszUstawienia(){
      // Once a read has failed, every save in this process returns false. Callers that undo their
      // change on failure (KluczIdDla, NoweId, UstawStaleHaslo) then keep memory consistent with
      // the file.
      if(bezZapisu){ Log("zapis ustawień pominięty (plik był nieczytelny)"); return false; }
      try{
        Directory.CreateDirectory(daneFolder);
        var nowy=PlikUstawien+".nowy";
        File.WriteAllText(nowy,json.Serialize(ustawienia),new UTF8Encoding(false));
        // File.Replace swaps the finished temp file over the old one; Move is needed on the first
        // save because Replace requires the destination to exist.
        if(File.Exists(PlikUstawien))File.Replace(nowy,PlikUstawien,null); else File.Move(nowy,PlikUstawien);
        return true;
      }catch(Exception e){ Log("zapis ustawień: "+e.Message); return false; }
    }

    /// <summary>
    /// daneFolder holds the settings file and older data; daneLokalne holds the WebView2 profile.
    /// Both are set in Uruchom before any settings are read.
    /// </summary>
    static string daneFolder,daneLokalne;
    static bool bezZapisu;

    // Sekret komputera jest trzymany w ustawieniach i podawany hostowi w środowisku (LPC_KLUCZ_ID), nigdy w linii poleceń - wyświetlałby się w Menedżerze zadań.
    static string KluczIdDla(string serwer){
      // The stored key must be exactly 64 lowercase hex characters; a missing, uppercase or
      // damaged value is replaced by 32 new random bytes in hex.
      var k=Tekst("kluczId");
      if(k==null||!Regex.IsMatch(k,"^[0-9a-f]{64}$")){
        var b=new byte[32];
        using(var p=RandomNumberGenerator.Create()) p.GetBytes(b);
        ustawienia["kluczId"]=Hex(b);
        // A key that cannot be saved is removed again and null is returned, so the host starts
        // without LPC_KLUCZ_ID rather than with a key that would vanish.
        if(!ZapiszUstawienia()){ ustawienia.Remove("kluczId"); return null; }   // bez zapisu sekret zniknąłby przy zamknięciu: hosta startujemy bez niego
        k=Tekst("kluczId");
        Log("ID: nowy klucz komputera");
      }
      string host;
      try{ host=new Uri(serwer).Host.ToLowerInvariant(); }catch{ host=serwer.ToLowerInvariant(); }
      // The HMAC key is the ASCII of the hex text, not the raw bytes. Each server host gets a
      // different 64-hex value from the same machine key.
      using(var m=new HMACSHA256(Encoding.ASCII.GetBytes(k)))
        return Hex(m.ComputeHash(Encoding.UTF8.GetBytes("jaltarel-connect-id|"+host)));
    }

    static Dictionary<string,object> NoweId(){
      // Both ID and key are dropped, so the next host start passes no -id and KluczIdDla creates a
      // fresh key. The old values are kept here in case the save fails.
      var poprzedniePola=new object[]{ ustawienia.ContainsKey("id")?ustawienia["id"]:null, ustawienia.ContainsKey("kluczId")?ustawienia["kluczId"]:null };
      ustawienia.Remove("id"); ustawienia.Remove("kluczId");
      if(!ZapiszUstawienia()){   // bez zapisu odtwarzamy wpisy
        if(poprzedniePola[0]!=null)ustawienia["id"]=poprzedniePola[0];
        if(poprzedniePola[1]!=null)ustawienia["kluczId"]=poprzedniePola[1];
        return new Dictionary<string,object>{{"ok",false},{"blad","Nie mogę zapisać ustawień, więc ID zostaje bez zmian."}};
      }
      Log("ID: nowe na życzenie");
      // Clearing hostInfo blanks the ID in the window until the restarted host writes a new file.
      hostInfo=null;
      UstawStatus("laczenie");
      RestartHosta();
      return new Dictionary<string,object>{{"ok",true}};
    }

    /// <summary>
    /// Returns null for missing or null entries; other values go through Convert.ToString, so a
    /// stored true becomes "True".
    /// </summary>
    static string Tekst(string klucz){ object v; return ustawienia.TryGetValue(klucz,out v)&&v!=null?Convert.ToString(v):null; }
    /// <summary>
    /// Read on every use: the CONNECT_SERVER variable wins, then the saved "serwer", then the
    /// built-in default.
    /// </summary>
    static string Serwer{get{
      var e=Environment.GetEnvironmentVariable("CONNECT_SERVER"); if(!String.IsNullOrEmpty(e))return e;
      var s=Tekst("serwer"); if(!String.IsNullOrEmpty(s))return s;
      return DOMYSLNY_SERWER;
    }}
    static string Aktualizacje{get{ var e=Environment.GetEnvironmentVariable("LPC_AKTUALIZACJE"); return !String.IsNullOrEmpty(e)?e:AKTUALIZACJE; }}
    /// <summary>
    /// Null unless the setting deserialized as a JSON object.
    /// </summary>
    static Dictionary<string,object> StaleHaslo{get{object v; return ustawienia.TryGetValue("staleHaslo",out v)?v as Dictionary<string,object>:null;}}

    /// <summary>
    /// Unattended access counts as on only when the stored record has a non-empty "skrot". This
    /// flag decides tray use, hiding on close and whether the hash reaches the host.
    /// </summary>
    static bool DostepBezObslugi{get{
      var s=StaleHaslo;
      object v;
      return s!=null&&s.TryGetValue("skrot",out v)&&!String.IsNullOrEmpty(Convert.ToString(v));
    }}

    static string Hex(byte[] b){ var s=new StringBuilder(b.Length*2); for(int i=0;i<b.Length;i++)s.Append(b[i].ToString("x2")); return s.ToString(); }
    /// <summary>
    /// True only for a stored boolean true; a missing key or a non-bool value means off.
    /// </summary>
    static bool Autostart{get{object v; return ustawienia.TryGetValue("autostart",out v)&&v is bool&&(bool)v;}}

    /// <summary>
    /// Shape pushed to the page: id and haslo stay null until ObserwujPlikId has read a valid file.
    /// </summary>
    static Dictionary<string,object> StanPubliczny(){
      return new Dictionary<string,object>{
        {"stan",status["stan"]},{"komunikat",status.ContainsKey("komunikat")?status["komunikat"]:""},
        {"id",hostInfo!=null?hostInfo["id"]:null},{"haslo",hostInfo!=null?hostInfo["pass"]:null}
      };
    }

    /// <summary>
    /// Replaces the status and pushes it to the window when one exists.
    /// </summary>
    static void UstawStatus(string stan,string komunikat=null){
      status=new Dictionary<string,object>{{"stan",stan}};
      if(komunikat!=null)status["komunikat"]=komunikat;
      if(okno!=null)okno.Wyslij("status",StanPubliczny());
    }

    static Dictionary<string,object> StanDostepu(){ return new Dictionary<string,object>{{"staleHaslo",DostepBezObslugi},{"autostart",Autostart},{"dev",Program.Dev}}; }

    /// <summary>
    /// Posts asynchronously to the UI context, so handlers on pool threads never touch statics
    /// directly. Posts are dropped once shutdown has removed the window. Exceptions in the action
    /// are logged, and a failing Post is ignored.
    /// </summary>
    static void NaUI(Action a){
      if(konczenie&&okno==null)return;
      try{ ui.Post(delegate(object _){ try{a();}catch(Exception e){Log("ui: "+e);} },null); }catch{}
    }

    // ——— host.exe ———

    static string SciezkaHosta{get{return Path.Combine(Program.Folder,"host.exe");}}

    /// <summary>
    /// Each start deletes the previous ID file, clears hostInfo and shows "laczenie", so stale ID
    /// and password values cannot be read back for the new process.
    /// </summary>
    static void UruchomHosta(){
      var cel=SciezkaHosta;
      if(!File.Exists(cel)){ UstawStatus("blad","Brakuje pliku host.exe. Zainstaluj JaltaRel Connect ponownie."); return; }
      // The file name includes this process's ID, so two running copies write separate files.
      plikId=Path.Combine(Path.GetTempPath(),"jaltarel-connect-"+Process.GetCurrentProcess().Id+".json");
      try{File.Delete(plikId);}catch{}
      hostInfo=null;
      UstawStatus("laczenie");
      var args=new List<string>{"-server",Serwer,"-idfile",plikId};
      // A saved ID is passed back only when it is exactly 9 digits; otherwise the host chooses
      // one.
      var id=Tekst("id"); if(id!=null&&Regex.IsMatch(id,@"^\d{9}$")){args.Add("-id");args.Add(id);}
      Log("host: start "+String.Join(" ",args));
      // Output is redirected to parse status lines, and the working directory is the temp folder.
      var psi=new ProcessStartInfo(cel,String.Join(" ",args.ConvertAll(Uruchamianie.Cudzyslow))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,WorkingDirectory=Path.GetTempPath()};
      // ProcessStartInfo starts with a copy of this process's environment, so inherited values are
      // removed first and set again only when this code has a value.
      psi.EnvironmentVariables.Remove("LPC_STALE_HASLO");
      // Format is "pbkdf2-sha256$iterations$salt$hash", with a 32-hex-character salt (16 bytes)
      // and a 64-hex-character hash (32 bytes).
      if(DostepBezObslugi){ var s=StaleHaslo; psi.EnvironmentVariables["LPC_STALE_HASLO"]=String.Join("$",new[]{"pbkdf2-sha256",Convert.ToString(s["iteracje"]),Convert.ToString(s["sol"]),Convert.ToString(s["skrot"])}); }
      psi.EnvironmentVariables.Remove("LPC_KLUCZ_ID");
      var klucz=KluczIdDla(Serwer); if(klucz!=null)psi.EnvironmentVariables["LPC_KLUCZ_ID"]=klucz;
      var ten=new Process{StartInfo=psi,EnableRaisingEvents=true};
      // Each stdout line is handled on the UI thread. "STATUS online" counts only after an ID is
      // known; "SESSIONS n" stores the count, and when it reaches 0 an install is tried after 30
      // s.
      ten.OutputDataReceived+=delegate(object o,DataReceivedEventArgs e){
        if(e.Data==null)return; var l=e.Data;
        NaUI(delegate{
          if(l.Contains("STATUS online")&&hostInfo!=null)UstawStatus("online");
          if(l.Contains("STATUS offline"))UstawStatus("laczenie");
          var m=Regex.Match(l,@"SESSIONS (\d+)");
          if(m.Success){ sesjeHosta=int.Parse(m.Groups[1].Value); Log("host: połączonych osób "+sesjeHosta); if(sesjeHosta==0)Opoznij(30000,ProbujZainstalowac); }
        });
      };
      ten.ErrorDataReceived+=delegate(object o,DataReceivedEventArgs e){ if(!String.IsNullOrEmpty(e.Data))Log("host: "+e.Data.Trim()); };
      // Runs on the UI thread. host is cleared only if it still points at this process, because a
      // newer host may already have been started.
      ten.Exited+=delegate{
        NaUI(delegate{
          int code=-1; try{code=ten.ExitCode;}catch{}
          Log("host: koniec "+code);
          ten.Dispose();   // uchwyt i potoki zakończonego hosta: restart tworzy nowy Process
          if(ReferenceEquals(host,ten)){host=null;sesjeHosta=0;}
          if(konczenie)return;
          var szybko=szybkiRestart; szybkiRestart=false;
          // Restart waits 800 ms after a requested restart (RestartHosta, nowe-haslo) and 3000 ms
          // after an unexpected exit.
          Restart(szybko?800:3000,ten);
        });
      };
      // Assigned before Start so the watchdog and Exited checks can compare against it; on a
      // failed start it is reset to null so Restart will try again.
      host=ten;
      // A failed launch retries after 3 s through Restart, which starts a host only if none is
      // running.
      try{ ten.Start(); }catch(Exception e){ host=null; Log("host: błąd uruchomienia "+e.Message); UstawStatus("blad","Nie mogę uruchomić pomocnika host.exe."); Restart(3000,null); return; }
      // Called after Start because Process.Handle needs a started process.
      Win.DolaczDoZadania(ten.Handle);
      // Asynchronous reading begins only after both handlers are attached, so no early lines are
      // missed.
      ten.BeginOutputReadLine(); ten.BeginErrorReadLine();
      // After 15 s without an ID from this host an error is shown, but nothing is stopped; a later
      // valid file sets "online" again.
      Opoznij(15000,delegate{
        if(ReferenceEquals(host,ten)&&hostInfo==null)UstawStatus("blad","Nie mogę połączyć się z serwerem. Sprawdzam dalej…");
      });
    }

    /// <summary>
    /// Does nothing if shutdown has begun or another path has already started a host.
    /// </summary>
    static void Restart(int ms,Process poprzedni){ Opoznij(ms,delegate{ if(!konczenie&&host==null)UruchomHosta(); }); }

    /// <summary>
    /// With a running host it only kills it; the Exited handler then restarts after 800 ms because
    /// szybkiRestart is set.
    /// </summary>
    static void RestartHosta(){ szybkiRestart=true; if(host!=null)ZatrzymajHosta(); else UruchomHosta(); }

    // ID i hasło z pliku zapisywanego przez hosta.
    static void ObserwujPlikId(){
      // Polls every 400 ms for the life of the process. Read or parse errors, such as a missing or
      // half-written file, are skipped until the next tick.
      var t=new System.Windows.Forms.Timer{Interval=400};
      t.Tick+=delegate{
        if(plikId==null)return;
        Dictionary<string,object> d;
        try{ d=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(plikId)); }catch{ return; }
        if(d==null||!d.ContainsKey("id")||!d.ContainsKey("pass"))return;
        var id=Convert.ToString(d["id"]); var pass=Convert.ToString(d["pass"]);
        // Accepts only a 9-digit ID and a non-empty password; an unchanged pair returns early, so
        // status and tray are not refreshed every tick.
        if(!Regex.IsMatch(id,@"^\d{9}$")||String.IsNullOrEmpty(pass))return;
        if(hostInfo!=null&&(string)hostInfo["id"]==id&&(string)hostInfo["pass"]==pass)return;
        hostInfo=new Dictionary<string,object>{{"id",id},{"pass",pass}};
        Log("host: gotowy, ID "+id);
        // Saving the new ID lets the next start pass it back with -id.
        if(Tekst("id")!=id){ ustawienia["id"]=id; ZapiszUstawienia(); }
        UstawStatus("online");
        OdswiezTray();
      };
      t.Start();
    }

    // The old ID file goes with the host, so the timer cannot read the old ID and password back.
    static void ZatrzymajHosta(){ try{ if(host!=null&&!host.HasExited)host.Kill(); }catch{} try{ if(plikId!=null)File.Delete(plikId); }catch{} }

    /// <summary>
    /// Rules: 8 to 64 UTF-16 characters, no leading or trailing whitespace, and digits-only
    /// passwords need at least 10 characters. So "12345678" is rejected and "1234567890" passes.
    /// </summary>
    static Dictionary<string,object> UstawStaleHaslo(string h){
      Func<string,Dictionary<string,object>> blad=(b)=>new Dictionary<string,object>{{"ok",false},{"blad",b}};
      if(h.Length<8)return blad("Stałe hasło musi mieć co najmniej 8 znaków.");
      if(h.Length>64)return blad("Stałe hasło może mieć najwyżej 64 znaki.");
      if(Regex.IsMatch(h,@"^\d+$")&&h.Length<10)return blad("Same cyfry łatwo zgadnąć: dodaj litery albo użyj co najmniej 10 cyfr.");
      if(Regex.IsMatch(h,@"^\s|\s$"))return blad("Hasło nie może zaczynać się ani kończyć spacją.");
      var sol=new byte[16];
      using(var r=RandomNumberGenerator.Create()) r.GetBytes(sol);
      byte[] hash;
      // A 32-byte PBKDF2-SHA256 hash with a fresh 16-byte salt; only salt, hash and iteration
      // count are stored.
      using(var pbkdf=new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(h),sol,ITERACJE_HASLA,HashAlgorithmName.SHA256)) hash=pbkdf.GetBytes(32);
      // A shallow copy is enough because only top-level keys change here.
      var poprzednie=new Dictionary<string,object>(ustawienia);   // bez zapisu wracają poprzednie ustawienia
      ustawienia["staleHaslo"]=new Dictionary<string,object>{
        {"iteracje",ITERACJE_HASLA},{"sol",Hex(sol)},{"skrot",Hex(hash)},
        {"ustawiono",DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}
      };
      // Autostart is switched on only when the user never chose a value, so an explicit "off" is
      // kept.
      if(!ustawienia.ContainsKey("autostart"))ustawienia["autostart"]=true;   // bez autostartu dostęp bez obsługi kończyłby się po restarcie komputera
      if(!ZapiszUstawienia()){ ustawienia=poprzednie; return blad("Nie mogę zapisać ustawień, więc stałe hasło zostaje bez zmian."); }
      ZastosujAutostart();
      // The restart hands the new hash to the host through LPC_STALE_HASLO.
      RestartHosta();
      Log("stałe hasło: ustawione");
      var wynik=StanDostepu(); wynik["ok"]=true; return wynik;
    }

    /// <summary>
    /// The save result is not checked. The window is shown and the tray removed because, without
    /// unattended access, closing the window ends the program.
    /// </summary>
    static Dictionary<string,object> UsunStaleHaslo(){
      ustawienia.Remove("staleHaslo"); ZapiszUstawienia(); RestartHosta(); PokazOkno();
      if(tray!=null){tray.Visible=false;tray.Dispose();tray=null;}
      Log("stałe hasło: usunięte"); var wynik=StanDostepu(); wynik["ok"]=true; return wynik;
    }

    // Autostart: wpis w rejestrze HKCU, bez uprawnień administratora. Wersja deweloperska go nie rusza.
    static void ZastosujAutostart(){
      // Development builds leave the registry untouched.
      if(Program.Dev)return;
      try{
        using(var run=Registry.CurrentUser.CreateSubKey(KLUCZ_RUN)){
          // The exe path is quoted because it may contain spaces; when off, the value is deleted
          // only if present.
          if(Autostart)run.SetValue(NAZWA,"\""+Application.ExecutablePath+"\" --autostart");
          else if(run.GetValue(NAZWA)!=null)run.DeleteValue(NAZWA,false);
        }
        // Removing this program's entry under StartupApproved\Run clears a disabled state Explorer
        // may have recorded, so turning autostart on takes effect.
        if(Autostart) using(var zatw=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",true)) if(zatw!=null&&zatw.GetValue(NAZWA)!=null)zatw.DeleteValue(NAZWA,false);
      }catch(Exception e){ Log("autostart: "+e.Message); }
    }

    /// <summary>
    /// The save result is not checked; the page gets the current access state back.
    /// </summary>
    static Dictionary<string,object> UstawAutostart(bool wl){ ustawienia["autostart"]=wl; ZapiszUstawienia(); ZastosujAutostart(); return StanDostepu(); }

    // ——— okno i ikona przy zegarze ———

    static void PokazOkno(){
      // Restores, shows and activates the window; SetForegroundWindow helps when the request came
      // from a second copy via the event.
      if(okno==null||okno.IsDisposed)return;
      if(okno.Zminimalizowane)okno.Przywroc();
      if(!okno.Visible)okno.Show();
      okno.Activate();
      Win.SetForegroundWindow(okno.Handle);
      // After 50 ms the tray icon is removed if the window is visible and unattended access is
      // off. The icon exists only while hidden or while unattended access is on.
      Opoznij(50,delegate{ if(tray!=null&&!DostepBezObslugi&&okno!=null&&!okno.IsDisposed&&okno.Visible){ tray.Visible=false; tray.Dispose(); tray=null; } });
    }

    static NotifyIcon tray;
    static bool pokazanoInfoTla;

    static void UtworzTray(){
      // Idempotent: a second call keeps the existing icon.
      if(tray!=null)return;
      tray=new NotifyIcon{Text=NAZWA,Visible=true};
      // Loads the small-size icon from the assets folder and falls back to the window's icon if
      // loading fails.
      try{ tray.Icon=new Icon(Path.Combine(Program.Folder,"assets","icon.ico"),SystemInformation.SmallIconSize); }catch{ tray.Icon=okno!=null?okno.Icon:null; }
      var menu=new ContextMenu();
      menu.MenuItems.Add("Otwórz JaltaRel Connect",delegate{PokazOkno();});
      menu.MenuItems.Add("-");
      menu.MenuItems.Add("Zakończ (komputer przestanie być dostępny)",delegate{Zakoncz();});
      tray.ContextMenu=menu;
      tray.MouseClick+=delegate(object s,MouseEventArgs e){ if(e.Button==MouseButtons.Left)PokazOkno(); };
      tray.DoubleClick+=delegate{ PokazOkno(); };
    }

    static void OdswiezTray(){
      if(tray==null)return;
      // The regex adds a space after each three digits that are followed by another digit:
      // "123456789" shows as "123 456 789".
      var t=NAZWA+(hostInfo!=null?" · ID "+Regex.Replace((string)hostInfo["id"],@"(\d{3})(?=\d)","$1 "):"")+(DostepBezObslugi?" · dostęp bez obsługi":"");
      tray.Text=t.Length>63?t.Substring(0,63):t;   // limit NOTIFYICONDATA
    }

    /// <summary>
    /// The balloon appears at most once per run. The clock hint is shown only once ever, because
    /// podpowiedzZegar is saved.
    /// </summary>
    static void SchowajDoTla(bool podpowiedz=true){
      UtworzTray(); OdswiezTray();
      okno.Hide();
      if(!podpowiedz||pokazanoInfoTla)return;
      pokazanoInfoTla=true;
      if(DostepBezObslugi)tray.ShowBalloonTip(8000,"JaltaRel Connect działa w tle","Ten komputer jest dostępny po ID i stałym haśle. Ikona JaltaRel Connect jest przy zegarze.",ToolTipIcon.Info);
      else if(Tekst("podpowiedzZegar")==null){ ustawienia["podpowiedzZegar"]=true; ZapiszUstawienia(); tray.ShowBalloonTip(8000,"JaltaRel Connect jest przy zegarze","Kliknij ikonę JaltaRel Connect przy zegarze (czasem pod strzałką ^), żeby otworzyć okno.",ToolTipIcon.Info); }
    }

    /// <summary>
    /// konczenie is set first so the host's Exited handler and pending timers do not start a new
    /// host.
    /// </summary>
    static void Zakoncz(){
      konczenie=true;
      ZatrzymajHosta();
      try{ if(plikId!=null)File.Delete(plikId); }catch{}
      if(tray!=null){tray.Visible=false;tray.Dispose();tray=null;}
      if(okno!=null&&!okno.IsDisposed){ okno.PozwolZamknac=true; okno.Close(); }
      // Ends the message loop; Uruchom then continues after Application.Run.
      Application.ExitThread();
    }

    // ——— aktualizacje ———

    static int Porownaj(string a,string b){
      var wa=(a??"").Split('.'); var wb=(b??"").Split('.');
      for(int i=0;i<3;i++){ int x=0,y=0; if(i<wa.Length)int.TryParse(wa[i],out x); if(i<wb.Length)int.TryParse(wb[i],out y); if(x!=y)return x-y; }
      return 0;
    }

    /// <summary>
    /// Returns a new dictionary: a's entries overridden by b's; a is left unchanged.
    /// </summary>
    static Dictionary<string,object> Polacz(Dictionary<string,object> a,Dictionary<string,object> b){
      var w=new Dictionary<string,object>(a); if(b!=null)foreach(var p in b)w[p.Key]=p.Value; return w;
    }

    static void WyslijAkt(string stan,Dictionary<string,object> dodatki=null){
      var akt=new Dictionary<string,object>{{"stan",stan}};
      if(dodatki!=null)foreach(var p in dodatki)akt[p.Key]=p.Value;
      if(okno!=null)okno.Wyslij("aktualizacja",akt);
    }

    static bool pobieranie,klikniete;
    static string pobranyPlik;

    static HttpWebRequest Zapytanie(string adres){
      var r=(HttpWebRequest)WebRequest.Create(adres);
      r.UserAgent="JaltaRel-Connect/"+Program.Wersja;
      // Caching is turned off so a stale manifest or installer is never served.
      r.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      r.Timeout=30000; r.ReadWriteTimeout=60000;
      return r;
    }

    /// <summary>
    /// Gives each async step its own deadline. On expiry it aborts the request and reads the
    /// abandoned task's Exception in a continuation, so the fault is observed, then throws
    /// TimeoutException.
    /// </summary>
    static async Task<T> ZCzasem<T>(Task<T> zadanie,int ms,HttpWebRequest zapytanie){
      if(await Task.WhenAny(zadanie,Task.Delay(ms))!=zadanie){
        try{ zapytanie.Abort(); }catch{}
        zadanie.ContinueWith(delegate(Task<T> t){ var _=t.Exception; },TaskContinuationOptions.OnlyOnFaulted);
        throw new TimeoutException("serwer aktualizacji nie odpowiada");
      }
      return await zadanie;
    }

    static async Task SprawdzAktualizacje(bool reczne){
      // Development builds never update and answer only a manual check.
      if(Program.Dev){ if(reczne)WyslijAkt("dev",new Dictionary<string,object>{{"komunikat","Aktualizacje działają w zainstalowanej wersji."}}); return; }
      // Skipped while a download runs, so aktualizacja and pobranyPlik are not changed under it.
      if(pobieranie)return;
      try{
        if(reczne)WyslijAkt("sprawdzam");
        // The ticks query makes each URL unique, on top of the no-cache policy.
        var zapytanie=Zapytanie(Aktualizacje+"wersja.json?t="+DateTime.UtcNow.Ticks);
        string txt;
        using(var odp=(HttpWebResponse)await ZCzasem(zapytanie.GetResponseAsync(),30000,zapytanie))
        using(var s=new StreamReader(odp.GetResponseStream(),Encoding.UTF8))txt=await ZCzasem(s.ReadToEndAsync(),30000,zapytanie);
        var m=json.Deserialize<Dictionary<string,object>>(txt);
        object wersja,plik;
        // The manifest needs both "wersja" and "plik", and the version must be higher than the
        // running one.
        if(m!=null&&m.TryGetValue("wersja",out wersja)&&m.TryGetValue("plik",out plik)&&Porownaj(Convert.ToString(wersja),Program.Wersja)>0){
          object sha,opis; m.TryGetValue("sha256",out sha); m.TryGetValue("opis",out opis);
          var nowa=new Dictionary<string,object>{{"wersja",Convert.ToString(wersja)},{"plik",Convert.ToString(plik)},{"sha256",Convert.ToString(sha??"")},{"opis",Convert.ToString(opis??"")}};
          // A cached installer is dropped when the version or checksum changed, so an old file is
          // never installed for a new manifest.
          if(aktualizacja==null||(string)aktualizacja["wersja"]!=(string)nowa["wersja"]||(string)aktualizacja["sha256"]!=(string)nowa["sha256"])pobranyPlik=null;   // inna wersja albo suma: wcześniej pobrany plik już nie pasuje
          aktualizacja=nowa;
          WyslijAkt("dostepna",aktualizacja);
          // Only automatic checks honour Nieudana.Niedawno; a manual check continues.
          if(!reczne&&Nieudana.Niedawno((string)nowa["wersja"])){ Log("aktualizacja "+nowa["wersja"]+" niedawno się nie udała: następna próba sama za kilka godzin"); return; }
          // Manual checks only report; downloading then waits for the "aktualizuj" call.
          if(!reczne)await PobierzIZainstaluj(true);
        }else if(reczne){ WyslijAkt("aktualna"); }
      }catch(Exception e){ Log("aktualizacje: "+e.Message); if(reczne)WyslijAkt("blad",new Dictionary<string,object>{{"komunikat","Nie udało się sprawdzić aktualizacji."}}); }
    }

    /// <summary>
    /// automat is true for background downloads. klikniete records a user request; a click during a
    /// running download sets it, so the finished file installs at once.
    /// </summary>
    static async Task PobierzIZainstaluj(bool automat){
      if(aktualizacja==null)return;
      if(pobieranie){ if(!automat)klikniete=true; return; }
      klikniete=!automat;
      // An already verified file is reused: automatic runs still pass the idle checks, a click
      // installs directly.
      if(pobranyPlik!=null&&File.Exists(pobranyPlik)){ if(automat)ProbujZainstalowac();else Zainstaluj(pobranyPlik,aktualizacja); return; }
      pobieranie=true;
      // Path.GetFileName keeps only the name from the manifest, so the temp path stays inside the
      // temp folder.
      var akt=aktualizacja; var plik=Path.GetFileName((string)akt["plik"]);
      var tmp=Path.Combine(Path.GetTempPath(),plik);
      try{
        WyslijAkt("pobieram",Polacz(akt,new Dictionary<string,object>{{"postep",0}}));
        var zapytanie=Zapytanie(Aktualizacje+Uri.EscapeDataString(plik));
        using(var odp=(HttpWebResponse)await ZCzasem(zapytanie.GetResponseAsync(),30000,zapytanie))
        using(var s=odp.GetResponseStream())
        using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None))
        using(var skrot=SHA256.Create()){
          // Progress is sent at most about every 120 ms and only when the size is known
          // (ContentLength is -1 otherwise). 4 MB of 10 MB gives postep 0.4.
          var rozmiar=odp.ContentLength; long pobrano=0; var bufor=new byte[81920]; int czytaj; var ostatni=Environment.TickCount;
          // Each read gets its own 60 s deadline, so a stalled connection fails instead of
          // hanging.
          while((czytaj=await ZCzasem(s.ReadAsync(bufor,0,bufor.Length),60000,zapytanie))>0){
            skrot.TransformBlock(bufor,0,czytaj,null,0);
            await f.WriteAsync(bufor,0,czytaj); pobrano+=czytaj;
            if(rozmiar>0&&Environment.TickCount-ostatni>120){ ostatni=Environment.TickCount; WyslijAkt("pobieram",Polacz(akt,new Dictionary<string,object>{{"postep",pobrano/(double)rozmiar}})); }
          }
          skrot.TransformFinalBlock(new byte[0],0,0);
          var oczekiwana=(string)akt["sha256"];
          // The hash covers exactly the bytes written; a manifest without sha256 is rejected.
          if(String.IsNullOrEmpty(oczekiwana)||!String.Equals(Hex(skrot.Hash),oczekiwana,StringComparison.OrdinalIgnoreCase))
            throw new Exception("suma kontrolna się nie zgadza");
        }
        // Podpis.Sprawdz returns null when the file is accepted, as used here, or an error text
        // otherwise.
        var blad=Podpis.Sprawdz(tmp);
        if(blad!=null)throw new Exception("podpis instalatora: "+blad);
        pobieranie=false;
        pobranyPlik=tmp;
        Log("aktualizacja "+akt["wersja"]+" pobrana"+(klikniete?"":" (w tle)"));
        // Background downloads show "dostepna" and wait for the idle checks; a click installs now.
        if(!klikniete){WyslijAkt("dostepna",akt);ProbujZainstalowac();}else Zainstaluj(tmp,akt);
      }catch(Exception e){
        Log("pobieranie aktualizacji: "+e.Message);
        // Any failure deletes the partial file and clears pobieranie so a later check can retry;
        // the error is shown only if the user had asked.
        try{File.Delete(tmp);}catch{}
        pobieranie=false;
        WyslijAkt(klikniete?"blad":"dostepna",Polacz(akt,new Dictionary<string,object>{{"komunikat","Nie udało się pobrać aktualizacji."}}));
      }
    }

    static void Zainstaluj(string plik,Dictionary<string,object> a){
      if(instaluje)return;
      // The signature is checked again because the file sits in the temp folder between download
      // and install.
      var blad=Podpis.Sprawdz(plik);
      if(blad!=null){
        Log("aktualizacja odrzucona, podpis instalatora: "+blad);
        try{File.Delete(plik);}catch{}
        pobranyPlik=null;
        WyslijAkt("blad",Polacz(a,new Dictionary<string,object>{{"komunikat","Pobrana aktualizacja nie ma ważnego podpisu JaltaRel."}}));
        return;
      }
      // Instalator ma własne okno i sam zatrzymuje stary program; my tylko go uruchamiamy i kończymy.
      instaluje=true;
      Log("instaluję aktualizację "+a["wersja"]);
      WyslijAkt("instaluje",a);
      // A hidden window means the program runs from the tray, so the installer is started with
      // --w-tle.
      var ukryte=okno!=null&&!okno.IsDisposed&&!okno.Visible;
      try{
        Win.AllowSetForegroundWindow(-1);   // ASFW_ANY: instalator może wysunąć swoje okno na wierzch
        Uruchamianie.Start(plik,"--aktualizuj"+(ukryte?" --w-tle":""),Path.GetTempPath());
      }catch(Exception ex){ instaluje=false; Log("uruchomienie aktualizacji: "+ex.Message); WyslijAkt("blad",Polacz(a,new Dictionary<string,object>{{"komunikat","Nie udało się uruchomić aktualizacji."}})); return; }
      // Exits 700 ms after the installer starts; Zakoncz also kills the host.
      Opoznij(700,Zakoncz);
    }

    /// <summary>
    /// Installs only when a verified file exists, no session is active and the window is not
    /// focused and in use. Otherwise the 5-minute timer or the end of the next session tries again.
    /// </summary>
    static void ProbujZainstalowac(){
      if(pobranyPlik==null||aktualizacja==null||konczenie||!File.Exists(pobranyPlik))return;
      if(Zajety) { Log("aktualizacja czeka: trwa połączenie"); return; }
      if(okno!=null&&!okno.IsDisposed&&okno.Visible&&okno.ContainsFocus&&Form.ActiveForm==okno&&!okno.Zminimalizowane){ Log("aktualizacja czeka: okno jest w użyciu"); return; }
      Zainstaluj(pobranyPlik,aktualizacja);
    }

    // ——— czasomierze ———

    static void Opoznij(int ms,Action a){
      // One-shot timer on the UI thread; it disposes itself before running the action. Math.Max
      // keeps Interval positive, since 0 is not allowed.
      var t=new System.Windows.Forms.Timer{Interval=Math.Max(1,ms)};
      t.Tick+=delegate{ t.Stop(); t.Dispose(); try{a();}catch(Exception e){Log("czas: "+e);} };
      t.Start();
    }

    /// <summary>
    /// Repeating timer that is never stopped; it runs for the whole process.
    /// </summary>
    static void Co(int ms,Action a){
      var t=new System.Windows.Forms.Timer{Interval=ms};
      t.Tick+=delegate{ try{a();}catch(Exception e){Log("czas: "+e);} };
      t.Start();
    }

    /// <summary>
    /// Fire-and-forget wrapper: async void with a catch, so a failing task is logged instead of
    /// crashing the process.
    /// </summary>
    static async void Bez(Task t){
      try{ await t; }catch(Exception e){ Log("zadanie: "+e); }
    }

    /// <summary>
    /// Copies the old Local Storage into the WebView2 default profile once: only if the old leveldb
    /// folder exists and the target does not.
    /// </summary>
    static void PrzeniesDaneElectrona(string profil){
      try{
        var stare=Path.Combine(daneFolder,"Local Storage");
        var nowe=Path.Combine(profil,"EBWebView","Default","Local Storage");
        if(!Directory.Exists(Path.Combine(stare,"leveldb")) || Directory.Exists(nowe))return;
        Kopiuj(stare,nowe);
        Log("przeniesiono listę ostatnich połączeń z wersji z Electronem");
      }catch(Exception e){ Log("przenoszenie danych Electrona: "+e.Message); }
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and skips LOCK files at every level.
    /// </summary>
    static void Kopiuj(string z,string doF){
      Directory.CreateDirectory(doF);
      foreach(var plik in Directory.GetFiles(z)) if(!Path.GetFileName(plik).Equals("LOCK",StringComparison.OrdinalIgnoreCase))
        File.Copy(plik,Path.Combine(doF,Path.GetFileName(plik)),true);
      foreach(var kat in Directory.GetDirectories(z)) Kopiuj(kat,Path.Combine(doF,Path.GetFileName(kat)));
    }

    /// <summary>
    /// Runs 20 s after the window is ready; deletion errors are ignored, and Local Storage is not
    /// in the list.
    /// </summary>
    static void SprzatnijPoElectronie(){
      string[] katalogi={"Cache","Code Cache","GPUCache","DawnCache","DawnGraphiteCache","DawnWebGPUCache","Crashpad","blob_storage","Shared Dictionary"};
      foreach(var k in katalogi){ try{ var sciezka=Path.Combine(daneFolder,k); if(Directory.Exists(sciezka))Directory.Delete(sciezka,true); }catch{} }   // magazyn strony zostaje
    }


    // ——— obsługa wywołań ze strony interfejsu ———

    static bool ZapiszOstatnie(object lista){
      // Accepts any non-string sequence. It keeps dictionaries with a 9-digit id, the first entry
      // per id, and at most 8 entries.
      var seq=lista as System.Collections.IEnumerable; if(seq==null||lista is string)return false;
      var wynik=new List<Dictionary<string,object>>();
      foreach(var el in seq){
        var d=el as Dictionary<string,object>; object id;
        if(d==null||!d.TryGetValue("id",out id))continue;
        var idTekst=Convert.ToString(id);
        if(!Regex.IsMatch(idTekst??"",@"^\d{9}$"))continue;
        long kiedy=0; object k;
        // A missing or unconvertible "kiedy" is stored as 0 rather than dropping the entry.
        if(d.TryGetValue("kiedy",out k)){ try{ kiedy=Convert.ToInt64(k); }catch{} }
        if(wynik.Exists(x=>(string)x["id"]==idTekst))continue;
        wynik.Add(new Dictionary<string,object>{{"id",idTekst},{"kiedy",kiedy}});
        if(wynik.Count==8)break;
      }
      ustawienia["ostatnie"]=wynik;
      return ZapiszUstawienia();
    }

    /// <summary>
    /// Dispatches calls from the page by name. Results go back as returned; the two update cases
    /// return Tasks, and unknown names throw.
    /// </summary>
    static object Obsluga(string nazwa,object[] a){
      switch(nazwa){
        case "stan": {
          var s=StanPubliczny();
          s["wersja"]=Program.Wersja; s["serwer"]=Serwer; s["domyslnySerwer"]=DOMYSLNY_SERWER;
          s["aktualizacja"]=aktualizacja;
          foreach(var p in StanDostepu())s[p.Key]=p.Value;
          return s;
        }
        case "stale-haslo": return UstawStaleHaslo(a.Length>0?Convert.ToString(a[0]):"");
        case "stale-haslo-usun": return UsunStaleHaslo();
        case "autostart": return UstawAutostart(a.Length>0&&a[0] is bool?(bool)a[0]:false);
        // An empty value becomes a space because Clipboard.SetText rejects null or empty text.
        case "kopiuj": Clipboard.SetText(a.Length>0&&!String.IsNullOrEmpty(Convert.ToString(a[0]))?Convert.ToString(a[0]):" "); return true;
        case "nowe-id": return NoweId();
        case "nowe-haslo": {
          // Without a host it starts one. Otherwise it clears the shown values and kills the host
          // for an 800 ms restart; the next values come from the file the new host writes.
          if(host==null){ UruchomHosta(); return null; }
          szybkiRestart=true; hostInfo=null; UstawStatus("laczenie"); ZatrzymajHosta(); return null;
        }
        case "ustaw-serwer": { var nowy=a.Length>0?Convert.ToString(a[0]).Trim():""; if(nowy.Length>0&&!Regex.IsMatch(nowy,@"^wss?://[^\s/]+",RegexOptions.IgnoreCase))return new Dictionary<string,object>{{"ok",false},{"blad","Adres musi zaczynać się od wss:// albo ws://"}}; if(nowy.Length>0&&nowy!=DOMYSLNY_SERWER)ustawienia["serwer"]=nowy; else ustawienia.Remove("serwer"); ZapiszUstawienia(); RestartHosta(); return new Dictionary<string,object>{{"ok",true},{"serwer",Serwer}}; }
        case "ostatnie": { object l; return ustawienia.TryGetValue("ostatnie",out l)?l:null; }
        case "ostatnie-zapisz": return ZapiszOstatnie(a.Length>0?a[0]:null);
        case "sprawdz-aktualizacje": return SprawdzAktualizacje(true);
        case "aktualizuj": return PobierzIZainstaluj(false);
        case "sesja": { sesjaKontrolera=a.Length>0&&a[0] is bool?(bool)a[0]:false; if(!sesjaKontrolera)Opoznij(30000,ProbujZainstalowac); return null; }   // te same 30 s uspokojenia co po sesji hosta
        default: throw new Exception("nieznane wywołanie: "+nazwa);
      }
    }

    // ——— punkt wejścia ———

    public static int Uruchom(){
      // %APPDATA%\JaltaRel Connect; LPC_DANE to osobny katalog (dane + ustawienia).
      var appData=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      // LPC_DANE moves both folders and also suffixes the mutex and event names, so copies with
      // different data folders run side by side.
      var wymus=Environment.GetEnvironmentVariable("LPC_DANE");
      daneFolder=!String.IsNullOrEmpty(wymus)?wymus:Path.Combine(appData,NAZWA);
      // Profil WebView2 to pamięć podręczna: trzymamy go w LocalAppData, a ustawienia zostają w AppData.
      daneLokalne=!String.IsNullOrEmpty(wymus)?Path.Combine(wymus,"lokalne"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),NAZWA);
      bool onlyOne;
      // Local\ names are per logon session; whoever creates the mutex owns it, and that decides
      // onlyOne.
      var mutex=new Mutex(true,"Local\\eu.jaltarel.connect.aplikacja"+(String.IsNullOrEmpty(wymus)?"":"."+wymus.GetHashCode().ToString("x")),out onlyOne);
      var pokaz=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\eu.jaltarel.connect.pokaz"+(String.IsNullOrEmpty(wymus)?"":"."+wymus.GetHashCode().ToString("x")));
      // A second copy only signals the first one to show its window and exits with 0.
      if(!onlyOne){ pokaz.Set(); return 0; }
      // Makes the first created control install a WindowsFormsSynchronizationContext on this
      // thread.
      WindowsFormsSynchronizationContext.AutoInstall=true;
      var kontekst=new ApplicationContext();
      WczytajUstawienia();
      // Runs on every start after settings load, so the Run entry is rewritten with the current
      // exe path.
      ZastosujAutostart();
      var webview=Path.Combine(daneLokalne,"WebView2");
      // Runs before the window exists so WebView2 opens the copied store.
      PrzeniesDaneElectrona(webview);
      okno=new Okno(Path.Combine(Program.Folder,"ui","index.html"),"lpc",NAZWA,
                    new Size(960,640),new Size(840,580),true,webview,Program.Dev);
      okno.Obsluga=Obsluga;
      // With unattended access, closing hides to the tray; FormClosed shuts down if the window
      // really closes.
      okno.Zamykanie+=delegate{ if(!konczenie&&DostepBezObslugi){ SchowajDoTla(); return true; } return false; };
      // Minimizing always hides to the tray unless shutdown has begun.
      okno.Minimalizowanie+=delegate{ if(konczenie)return false; SchowajDoTla(); return true; };
      okno.FormClosed+=delegate{ if(!konczenie)Zakoncz(); };
      okno.Gotowe+=delegate{
        if(W_TLE){ SchowajDoTla(false); }else{
          okno.Show(); okno.Activate();
        }
        Opoznij(20000,SprzatnijPoElectronie);
      };
      // Reading Handle creates the native window now, which also installs the UI synchronization
      // context captured below.
      _=okno.Handle;
      okno.Wysrodkuj();
      ui=SynchronizationContext.Current??new WindowsFormsSynchronizationContext();
      // Druga kopia programu prosi o pokazanie okna tej.
      new Thread(delegate(){ while(pokaz.WaitOne())NaUI(PokazOkno); }){IsBackground=true}.Start();
      if(DostepBezObslugi)UtworzTray();
      Bez(UruchomOkno());
      ObserwujPlikId();
      UruchomHosta();
      // First update check after 4 s, then hourly; install attempts every 5 minutes.
      Opoznij(4000,delegate{ Bez(SprawdzAktualizacje(false)); });
      Co(3600000,delegate{ Bez(SprawdzAktualizacje(false)); });
      Co(300000,ProbujZainstalowac);
      Application.Run(kontekst);
      // After the loop ends, the host is killed in case shutdown did not go through Zakoncz.
      konczenie=true;
      ZatrzymajHosta();
      // Keeps the mutex referenced until here so it stays owned while the program runs.
      GC.KeepAlive(mutex);
      return 0;
    }

    /// <summary>
    /// If the window cannot start, unattended access keeps the program running from the tray with a
    /// warning; otherwise it shows an error and exits.
    /// </summary>
    static async Task UruchomOkno(){ try{ await okno.Uruchom(); }catch(Exception e){ Log("okno: "+e);
      if(DostepBezObslugi){ UtworzTray(); OdswiezTray(); tray.ShowBalloonTip(15000,"JaltaRel Connect działa bez okna","Okno nie mogło się otworzyć (składnik Microsoft WebView2). Ten komputer jest dalej dostępny po ID i stałym haśle.",ToolTipIcon.Warning); }
      else{ MessageBox.Show("Nie udało się otworzyć okna JaltaRel Connect.\n\n"+e.Message+"\n\nZaktualizuj system Windows albo zainstaluj „Microsoft Edge WebView2 Runtime” i uruchom JaltaRel Connect ponownie.",NAZWA,MessageBoxButtons.OK,MessageBoxIcon.Error); Zakoncz(); } } }
  }
}
