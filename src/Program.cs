/*
 * Console entry point that deploys a delivery onto this machine and returns one of the exit codes
 * declared below. Main wraps m_Vykonaj, which goes through these steps in order: parse the
 * switches, check for administrator rights, unpack the delivery, find the services and AddOn
 * directories, check that the AddOn files can be written, optionally ask for confirmation, copy
 * the AddOn files, then run dFeInstalSluzby.exe once for each service. The unpacked source is
 * deleted in a finally block on every path that follows unpacking. The static i_bAuto flag is set
 * while parsing, and later decides whether the program prompts and waits for ENTER.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;

namespace CALLAZA.EFAKTURY.Patch
{
  public static class Program
  {
    /// <summary>
    /// Exit codes returned by Main; m_CoSoSubormi also compares the service installer's exit code
    /// against c_iZleParametre and c_iNieSpravca.
    /// </summary>
    public const int c_iHotovo      = 0;
    public const int c_iZleParametre = 1;
    public const int c_iNieSpravca  = 2;
    public const int c_iZlyhalo     = 3;
    public const int c_iZrusene     = 4;
    public const int c_iBeziAddOn   = 5;
    //
    ////////////////////////////////////////////////////////////////////////////
    //
    private static bool i_bAuto;
    //
    ////////////////////////////////////////////////////////////////////////////
    //
    public static int Main(string[] a_args)
    {
      // Any failure to set UTF-8 output is swallowed so the patch still runs and logs.
      try { Console.OutputEncoding = Encoding.UTF8; } catch {}
      //
      using (Log oLog = new Log()) {
        int iKod;
        // Any exception that m_Vykonaj does not handle becomes c_iZlyhalo, and the full exception
        // text is written to the log.
        try {
          iKod = m_Vykonaj(a_args, oLog);
        }
        catch (Exception q) {
          oLog.m_Chyba("Patch skončil na neočakávanej chybe", q);
          oLog.m_Riadok(q.ToString());
          iKod = c_iZlyhalo;
        }
        // The log file path is printed only when the Log reports a non-empty file name.
        if (oLog.p_Subor != null && oLog.p_Subor.Length > 0) { oLog.m_Riadok(Environment.NewLine+"Log: "+oLog.p_Subor); }
        // Waits before returning so an interactive window stays open; m_Pockaj does nothing under
        // /auto or redirected console streams.
        m_Pockaj(iKod);
        return iKod;
      }
    }
    //
    ////////////////////////////////////////////////////////////////////////////
    //
    private static int m_Vykonaj(string[] a_args, Log a_log)
    {
      string sCielovyAdresar;
      bool bLenOver;
      string sZdroj;
      //
      if (!m_Parametre(a_args, a_log, out sCielovyAdresar, out bLenOver)) { return c_iZleParametre; }
      //
      a_log.m_Nadpis(Log.m_MenoExe()+"   "+DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
      // The header is written before the administrator check so the log records which account ran
      // the patch, even when it is refused.
      a_log.m_Riadok("  verzia    "+m_VerziaPatchu());
      a_log.m_Riadok("  stroj     "+Environment.MachineName);
      a_log.m_Riadok("  spúšťa    "+Environment.UserDomainName+"\\"+Environment.UserName);
      //
      if (!m_JeSpravca()) {
        a_log.m_Chyba("Patch musí bežať ako správca. Spusti ho pravým tlačidlom → Spustiť ako správca.");
        return c_iNieSpravca;
      }
      //
      sZdroj = Balik.m_Rozbal(a_log);
      // From here on, every return, including early ones, passes through the finally block, which
      // removes the unpacked source.
      try {
        Balik.m_Popis(sZdroj, a_log);
        //
        a_log.m_Nadpis("ČO SA NA TOMTO STROJI NAŠLO");
        //
        IList<Sluzba> lstSluzieb = Ciele.m_Sluzby(a_log);
        // The AddOn search gets the /addon value, which is an empty string when the switch was not
        // given, together with the services already found.
        IList<string> lstAddOnov = Ciele.m_AddOny(sCielovyAdresar, lstSluzieb, a_log);
        //
        if (lstAddOnov.Count == 0 && lstSluzieb.Count == 0) {
          a_log.m_Chyba("Na tomto stroji nie je ani AddOn, ani služba - nie je čo patchovať.");
          a_log.m_Riadok("       Keď AddOn je a patch ho nenašiel, zadaj jeho adresár: /addon=C:\\...\\X64Client");
          return c_iZlyhalo;
        }
        //
        IList<string> lstSuborov = Kopia.m_Subory(sZdroj);
        // The lock check runs before the /over branch, so verify-only mode also refuses when files
        // are locked.
        a_log.m_Riadok("  dodávka nesie súborov: "+lstSuborov.Count);
        //
        if (!m_OverZapis(lstAddOnov, lstSuborov, a_log)) { return c_iBeziAddOn; }
        //
        if (bLenOver) {
          // /over returns before the prompt and before anything is copied or stopped.
          a_log.m_Nadpis("LEN OVERENIE - nič sa nezmenilo");
          foreach (Sluzba oS in lstSluzieb) { a_log.m_Riadok("  upgradovala by sa "+oS.p_Meno); }
          return c_iHotovo;
        }
        //
        if (!m_Potvrd(lstAddOnov, lstSluzieb, a_log)) {
          a_log.m_Nadpis("ZRUŠENÉ - nič sa nezmenilo");
          return c_iZrusene;
        }
        //
        // AddOn ide ako prvý, lebo služba po jeho výmene nahodí nový a nie starý
        bool bOk = m_NasadAddOny(lstAddOnov, lstSuborov, sZdroj, a_log);
        //
        if (!bOk) {
          // An AddOn failure ends the run here, so no service installer is started.
          a_log.m_Nadpis("NEDOKONČENÉ - služby sa ani nezastavovali");
          a_log.m_Riadok("  AddOn sa nepodarilo vymeniť, takže služby zostávajú na tom, na čom boli.");
          return c_iZlyhalo;
        }
        //
        a_log.m_Riadok("");
        a_log.m_Riadok(lstAddOnov.Count == 0 ? "AddOn na tomto stroji nie je - pokračujem službami." : "AddOn vymenený ("+lstAddOnov.Count+") - pokračujem službami.");
        // A failed service upgrade only clears bOk; the remaining services are still attempted
        // inside m_UpgradniSluzby.
        if (!m_UpgradniSluzby(lstSluzieb, sZdroj, a_log)) { bOk = false; }
        //
        a_log.m_Nadpis(bOk ? "HOTOVO" : "DOKONČENÉ S CHYBOU - pozri vyššie, ktorá inštancia");
        return bOk ? c_iHotovo : c_iZlyhalo;
      }
      finally {
        // Runs on success, failure, cancellation and exceptions alike.
        Balik.m_Zmaz(sZdroj, a_log);
      }
    }
    //
    private static bool m_Parametre(string[] a_args, Log a_log, out string a_sAddOn, out bool a_bLenOver)
    {
      // Out values are set first so they are defined even when parsing returns false.
      a_sAddOn = "";
      a_bLenOver = false;
      //
      foreach (string sA in (a_args ?? new string[0])) {
        string s = (sA ?? "").Trim();
        if (s.Length == 0) { continue; }
        // Both '/' and '-' prefixes are accepted; anything else stops parsing.
        if (s[0] != '/' && s[0] != '-') { m_Pomoc(a_log, "Neznámy parameter: "+s); return false; }
        s = s.Substring(1);
        //
        int iRovna = s.IndexOf('=');
        // The name comes before the first '=', the value after it, trimmed and with quotes
        // stripped. For example, /addon="C:\X" gives name addon and value C:\X. Because iRovna
        // must be greater than 0, "/=x" becomes the name "=x" and is rejected as unknown. A later
        // /addon overrides an earlier one.
        string sNazov = iRovna > 0 ? s.Substring(0, iRovna) : s;
        string sHodn  = iRovna > 0 ? s.Substring(iRovna+1).Trim().Trim('"') : "";
        // Switch names are case-insensitive.
        switch (sNazov.ToLowerInvariant()) {
          case "addon":   a_sAddOn = sHodn; break;
          case "over":    a_bLenOver = true; break;
          case "auto":    i_bAuto = true; break;
          case "?":
          case "help":
          // Help also returns false, so Main exits with c_iZleParametre.
          case "pomoc":   m_Pomoc(a_log, ""); return false;
          default:        m_Pomoc(a_log, "Neznámy parameter: /"+sNazov); return false;
        }
      }
      return true;
    }
    //
    private static void m_Pomoc(Log a_log, string a_sChyba)
    {
      if (a_sChyba.Length > 0) { a_log.m_Chyba(a_sChyba); }
      //
      a_log.m_Riadok("");
      a_log.m_Riadok("dFePatch - nasadenie dodávky dFeFaktura na tento stroj");
      a_log.m_Riadok("");
      a_log.m_Riadok("  bez parametrov             nájde AddOn aj služby, spýta sa a nasadí");
      a_log.m_Riadok("  /over                      len povie, čo by urobil");
      a_log.m_Riadok("  /addon=C:\\...\\X64Client    keď sa AddOn nenašiel sám");
      a_log.m_Riadok("  /auto                      nepýta sa a nečaká na ENTER - pre skript");
      a_log.m_Riadok("");
      a_log.m_Riadok("Púšťa sa ako správca, na každom stroji s AddOnom alebo so službou.");
      a_log.m_Riadok("Pred spustením zavri SAP klienta aj dFeMapper.");
    }
    //
    ////////////////////////////////////////////////////////////////////////////
    //
    private static bool m_OverZapis(IList<string> a_lstAddOnov, IList<string> a_lstSuborov, Log a_log)
    {
      // With no AddOn directory, there is nothing to lock-check and the run continues.
      if (a_lstAddOnov.Count == 0) { return true; }
      //
      a_log.m_Nadpis("OVERENIE ZÁPISU");
      //
      List<string> lstZamknute = new List<string>();
      foreach (string sA in a_lstAddOnov) {
        // Locked files from every AddOn directory are gathered first so the log lists all of them
        // in one pass.
        foreach (string sS in Kopia.m_Zamknute(sA, a_lstSuborov)) { lstZamknute.Add(sS); }
      }
      //
      if (lstZamknute.Count == 0) {
        a_log.m_Riadok("  zapísať sa dá všade.");
        return true;
      }
      //
      a_log.m_Chyba("Niektoré súbory sa prepísať nedajú - BEŽÍ AddOn (SAP klient) alebo dFeMapper.");
      a_log.m_Riadok("       Zavri SAP klienta na VŠETKÝCH prihláseniach tohto stroja aj dFeMapper a spusti patch znova.");
      a_log.m_Riadok("       NIČ SA NEZMENILO, služby sa ani nezastavovali.");
      a_log.m_Riadok("");
      foreach (string sZ in lstZamknute) { a_log.m_Riadok("    zamknuté: "+sZ); }
      return false;
    }
    //
    private static bool m_NasadAddOny(IList<string> a_lstAddOnov, IList<string> a_lstSuborov, string a_sZdroj, Log a_log)
    {
      if (a_lstAddOnov.Count == 0) { return true; }
      //
      a_log.m_Nadpis("ADDON");
      // Each directory is still attempted after a failure; the result is false if any one failed.
      bool bVsetko = true;
      foreach (string sA in a_lstAddOnov) {
        a_log.m_Riadok("");
        a_log.m_Riadok("--- "+sA+" ---");
        if (!Kopia.m_Nasad(a_sZdroj, sA, a_lstSuborov, a_log)) { bVsetko = false; }
      }
      return bVsetko;
    }
    //
    private static bool m_UpgradniSluzby(IList<Sluzba> a_lstSluzieb, string a_sZdroj, Log a_log)
    {
      if (a_lstSluzieb.Count == 0) { return true; }
      //
      a_log.m_Nadpis("SLUŽBY");
      //
      string sInsX = Path.Combine(a_sZdroj, "dFeInstalSluzby.exe");
      // A missing installer fails the whole service step before any service is touched.
      if (!File.Exists(sInsX)) {
        a_log.m_Chyba("V dodávke nie je dFeInstalSluzby.exe - služby sa upgradovať nedajú: "+sInsX);
        return false;
      }
      //
      bool bOk = true;
      foreach (Sluzba oS in a_lstSluzieb) {
        a_log.m_Riadok("");
        a_log.m_Riadok("--- "+oS.p_Meno+" ---");
        //
        int iKod = m_Spusti(sInsX, "/upgrade /sluzba=\""+m_Arg(oS.p_Meno)+"\" /zdroj=\""+m_Arg(a_sZdroj)+"\"", a_log);
        // Non-zero covers the installer's own codes and -1 from m_Spusti when the process could
        // not be started.
        if (iKod != 0) {
          bOk = false;
          a_log.m_Chyba("Inštancia "+oS.p_Meno+" sa neupgradovala (kód "+iKod+")."+m_CoSoSubormi(iKod, oS));
        }
      }
      return bOk;
    }
    //
    private static string m_Arg(string a_s)
    {
      // Escapes a value that will be wrapped in double quotes, following Windows command-line
      // parsing. Backslashes are doubled only before a quote or at the end, and a quote gets one
      // extra backslash. Tracing C:\a\ : "C:" is copied, one backslash is held and then emitted
      // before 'a', and the trailing backslash becomes two, giving C:\a\\ so the closing quote is
      // not escaped. The value a"b becomes a\"b.
      StringBuilder sb = new StringBuilder();
      int iLomiek = 0;
      foreach (char c in (a_s ?? "")) {
        if (c == '\\') { iLomiek++; continue; }
        if (c == '"') { sb.Append('\\', iLomiek*2+1); sb.Append('"'); }
        else          { sb.Append('\\', iLomiek); sb.Append(c); }
        iLomiek = 0;
      }
      sb.Append('\\', iLomiek*2);
      return sb.ToString();
    }
    //
    private static string m_CoSoSubormi(int a_iKod, Sluzba a_s)
    {
      // 1 zlé parametre, 2 nie správca - vtedy sa na súbore nedotkla
      if (a_iKod == c_iZleParametre || a_iKod == c_iNieSpravca) { return " Inštalátor skončil ešte pred prácou so súbormi - v adresári inštancie sa NIČ nezmenilo."; }
      // For any other code, the message points to a PREV folder under the service's directory.
      return " Pôvodné súbory sú v "+Path.Combine(a_s.p_Adresar, "PREV")+".";
    }
    //
    private static int m_Spusti(string a_sExe, string a_sArgs, Log a_log)
    {
      try {
        // UseShellExecute must be false for output redirection and encodings to apply.
        ProcessStartInfo oStart = new ProcessStartInfo(a_sExe, a_sArgs);
        oStart.UseShellExecute        = false;
        oStart.CreateNoWindow         = true;
        oStart.RedirectStandardOutput = true;
        oStart.RedirectStandardError  = true;
        oStart.StandardOutputEncoding = Encoding.UTF8;
        oStart.StandardErrorEncoding  = Encoding.UTF8;
        // The installer runs with its own directory as the working directory.
        oStart.WorkingDirectory = Path.GetDirectoryName(a_sExe);
        //
        object oZamok = new object();
        //
        using (Process oPs = Process.Start(oStart)) {
          // Output and error events can arrive on different threads; the shared lock keeps their
          // log lines from interleaving.
          oPs.OutputDataReceived += (o, e) => {
            // Null data marks the end of the stream.
            if (e.Data == null) { return; }
            string sR = e.Data.TrimEnd('\r');
            if (sR.Length == 0) { return; }
            lock (oZamok) { a_log.m_Riadok("  | "+sR); }
          };
          oPs.ErrorDataReceived += (o, e) => {
            if (e.Data == null) { return; }
            string sR = e.Data.TrimEnd('\r');
            if (sR.Length == 0) { return; }
            lock (oZamok) { a_log.m_Riadok("  ! "+sR); }
          };
          oPs.BeginOutputReadLine();
          oPs.BeginErrorReadLine();
          // The parameterless WaitForExit also waits for the redirected streams to be fully read,
          // so no output is lost before ExitCode is read.
          oPs.WaitForExit();
          return oPs.ExitCode;
        }
      }
      catch (Exception q) {
        a_log.m_Chyba("Inštalátor sa nepodarilo spustiť", q);
        // -1 stands apart from the program's own exit codes, which are 0 to 5.
        return -1;
      }
    }
    //
    ////////////////////////////////////////////////////////////////////////////
    //
    private static bool m_JeObsluha()
    {
      // The run counts as interactive only without /auto and with neither input nor output
      // redirected; an exception also counts as non-interactive.
      if (i_bAuto) { return false; }
      try { return !Console.IsInputRedirected && !Console.IsOutputRedirected; }
      catch { return false; }
    }
    //
    private static bool m_Potvrd(IList<string> a_lstAddOnov, IList<Sluzba> a_lstSluzieb, Log a_log)
    {
      a_log.m_Nadpis("IDE SA NASADZOVAŤ");
      foreach (string sA in a_lstAddOnov)   { a_log.m_Riadok("  AddOn    "+sA); }
      foreach (Sluzba oS in a_lstSluzieb)   { a_log.m_Riadok("  služba   "+oS.p_Meno+"   "+oS.p_Adresar); }
      //
      if (!m_JeObsluha()) {
        // Non-interactive runs deploy without asking.
        a_log.m_Riadok("  (bez otázky - /auto alebo presmerovaný vstup)");
        return true;
      }
      //
      a_log.m_Riadok("");
      a_log.m_Riadok("  Bežiace služby sa zastavia a po výmene spustia späť. Pôvodné súbory zostanú v _PATCH_PREV a PREV.");
      Console.Write(Environment.NewLine+"Nasadiť? [A/N] ");
      string sOdp;
      try { sOdp = (Console.ReadLine() ?? "").Trim(); } catch { return true; }
      //
      bool bAno = sOdp.Equals("A", StringComparison.OrdinalIgnoreCase)
               || sOdp.Equals("ANO", StringComparison.OrdinalIgnoreCase)
               || sOdp.Equals("ÁNO", StringComparison.OrdinalIgnoreCase)
               || sOdp.Equals("Y", StringComparison.OrdinalIgnoreCase);
      //
      a_log.m_Riadok("Odpoveď: "+(sOdp.Length == 0 ? "(nič)" : sOdp)+(bAno ? "  - nasadzujem" : "  - končím, nič sa nemení"));
      return bAno;
    }
    //
    private static void m_Pockaj(int a_iKod)
    {
      // Skipped under /auto or redirection so scripts are not blocked.
      if (!m_JeObsluha()) { return; }
      try {
        Console.WriteLine();
        Console.WriteLine("Koniec, návratový kód "+a_iKod+". Stlač ENTER pre zavretie okna.");
        Console.ReadLine();
      }
      catch {}
    }
    //
    ////////////////////////////////////////////////////////////////////////////
    //
    private static string m_VerziaPatchu()
    {
      try {
        FileVersionInfo oV = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        string s = (oV.ProductVersion ?? "").Trim();
        // ProductVersion is preferred; FileVersion is used when ProductVersion is blank.
        return s.Length > 0 ? s : (oV.FileVersion ?? "").Trim();
      }
      catch { return "(nezistená)"; }
    }
    //
    private static bool m_JeSpravca()
    {
      try {
        // The identity is disposed after the role check; any failure counts as not an
        // administrator.
        using (WindowsIdentity oId = WindowsIdentity.GetCurrent()) {
          return new WindowsPrincipal(oId).IsInRole(WindowsBuiltInRole.Administrator);
        }
      }
      catch { return false; }
    }
  }
}
