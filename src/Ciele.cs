/*
 * Finds where the delivery goes on this machine: Windows services whose registered executable is
 * dFeFakturaSvc.exe, and add-on folders that contain AB1A.exe. m_Sluzby should run before
 * m_AddOny, because the service list is one of the add-on sources through the AddOnPath setting in
 * each service's config file. Without an explicit path, candidates come from fixed folders under
 * both Program Files folders, from registry install paths and from those configs, in that order.
 * Every lookup swallows its errors and returns "" or false, so an unreadable key or file only
 * means one candidate fewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace CALLAZA.EFAKTURY.Patch
{
    /// <summary>
    /// One matching service: p_Meno is its key name under Services, and p_Adresar is the folder of
    /// its executable, or "" when that folder cannot be derived.
    /// </summary>
    internal sealed class Sluzba
    {
        public string p_Meno { get; set; }
        public string p_Adresar { get; set; }
    }

    internal static class Ciele
    {
        private const string c_sAddOnExe = "AB1A.exe";
        private const string c_sSvcExe = "dFeFakturaSvc.exe";

        /// <summary>AddOny, do ktorých sa dodávka nasadí.</summary>
        public static IList<string> m_AddOny(string a_sZadany, IList<Sluzba> a_sluzby, Log a_log)
        {
            List<string> lst = new List<string>();

            // An explicit path cuts the search short: the result is that one folder, or an empty
            // list plus an error that sets p_Chyba. The disk, the registry and the configs are not
            // searched then.
            if (!string.IsNullOrEmpty(a_sZadany))
            {
                if (m_JeAddOn(a_sZadany)) { m_Pridaj(lst, a_sZadany); a_log.m_Riadok("  AddOn zo zadaného /addon: " + a_sZadany); }
                else a_log.m_Chyba("V zadanom /addon nie je " + c_sAddOnExe + ": " + a_sZadany);
                return lst;
            }

            // Kandidáti z disku: pod Program Files aj Program Files (x86).
            foreach (string sKand in m_KandidatiZDiskov()) m_Pridaj(lst, sKand);

            // Z registra SAP.
            foreach (string sKand in m_KandidatiZRegistra()) m_Pridaj(lst, sKand);

            // Z konfigurácie služieb (AddOnPath)
            foreach (Sluzba sls in a_sluzby)
                m_Pridaj(lst, m_AddOnPathZKonfigu(sls));

            // The list keeps the order in which candidates were found (disk, registry, config),
            // and the first spelling of a duplicate wins.
            foreach (string sAddOn in lst) a_log.m_Riadok("  AddOn: " + sAddOn);
            if (lst.Count == 0)
                a_log.m_Riadok("  AddOn sa na tomto stroji nenašiel - časť s AddOnom sa preskočí.");
            return lst;
        }

        private static void m_Pridaj(IList<string> a_lst, string a_sCesta)
        {
            // Whitespace and then quotes are stripped, so `"C:\AddOn\"` becomes C:\AddOn\ and
            // then, after GetFullPath and TrimEnd, C:\AddOn, which equals the unquoted form for
            // the case-insensitive duplicate check.
            string s = (a_sCesta ?? "").Trim().Trim('"');
            // Empty results from the registry or config lookups, and folders without AB1A.exe, are
            // dropped here.
            if (s.Length == 0 || !m_JeAddOn(s)) return;
            // GetFullPath resolves a relative path against the current directory.
            s = Path.GetFullPath(s).TrimEnd('\\');
            foreach (string sUz in a_lst)
                if (string.Equals(sUz, s, StringComparison.OrdinalIgnoreCase)) return;
            a_lst.Add(s);
        }

        private static bool m_JeAddOn(string a_sCesta)
        {
            // Exceptions, such as those from invalid path characters, count as "not an add-on".
            try { return Directory.Exists(a_sCesta) && File.Exists(Path.Combine(a_sCesta, c_sAddOnExe)); }
            catch { return false; }
        }

        /// <summary>Kandidáti z disku - pod Program Files a Program Files (x86).</summary>
        private static IEnumerable<string> m_KandidatiZDiskov()
        {
            List<string> koreny = new List<string>();
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ProgramFiles,
                                                             Environment.SpecialFolder.ProgramFilesX86 })
            {
                // An unavailable special folder leaves p empty, so no root is added for it. In a
                // 32-bit process both special folders can resolve to the same folder; m_Pridaj
                // then removes the duplicate candidates.
                string p = ""; try { p = Environment.GetFolderPath(sf); } catch { }
                if (p.Length > 0) koreny.Add(Path.Combine(p, @"SAP\SAP Business One\AddOns\CALLAZA\AB1A"));
            }
            foreach (string koren in koreny)
                foreach (string sKand in m_SKorena(koren)) yield return sKand;
        }

        /// <summary>Prehľadá koreň aj jeho priame podadresáre.</summary>
        private static IEnumerable<string> m_SKorena(string a_sKoren)
        {
            // Only the root and its direct subfolders are checked; deeper levels are not searched.
            if (m_JeAddOn(a_sKoren)) yield return a_sKoren;
            string[] deti = null;
            // If the folder cannot be listed, deti stays null and only the root itself can be
            // yielded.
            try { if (Directory.Exists(a_sKoren)) deti = Directory.GetDirectories(a_sKoren); } catch { }
            if (deti == null) yield break;
            foreach (string d in deti)
                if (m_JeAddOn(d)) yield return d;
        }

        /// <summary>
        /// Z registra SAP Business One - pod cestou inštalácie sa hľadá AddOns\CALLAZA\AB1A.
        /// </summary>
        private static IEnumerable<string> m_KandidatiZRegistra()
        {
            // Both the 64-bit key and the WOW6432Node key are read; the empty value name reads the
            // key's default value.
            string[] asKluce = { @"SOFTWARE\SAP\SAP Manage\SAP Business One",
                                 @"SOFTWARE\WOW6432Node\SAP\SAP Manage\SAP Business One" };
            string[] asHodnoty = { "Path", "InstallPath", "ClientPath", "" };
            foreach (string sKluc in asKluce)
                foreach (string sHodnota in asHodnoty)
                {
                    string sHod = m_ZRegistra(sKluc, sHodnota);
                    // A missing key or value gives "" and is skipped, so Path.Combine never gets
                    // an empty base.
                    if (sHod.Length == 0) continue;
                    foreach (string sKand in m_SKorena(Path.Combine(sHod, @"AddOns\CALLAZA\AB1A")))
                        yield return sKand;
                }
        }

        private static string m_ZRegistra(string a_sKluc, string a_sHodnota)
        {
            try
            {
                using (RegistryKey kl = Registry.LocalMachine.OpenSubKey(a_sKluc))
                {
                    if (kl == null) return "";
                    object o = kl.GetValue(a_sHodnota);
                    // A non-string value is taken as its ToString text; a path that does not exist
                    // then fails the later AB1A.exe check.
                    return o == null ? "" : (o.ToString() ?? "").Trim();
                }
            }
            catch { return ""; }
        }

        private static string m_AddOnPathZKonfigu(Sluzba a_sluzba)
        {
            try
            {
                // The config is expected next to the service executable, named
                // dFeFakturaSvc.exe.config.
                string cfg = Path.Combine(a_sluzba.p_Adresar, c_sSvcExe + ".config");
                if (!File.Exists(cfg)) return "";
                XmlDocument doc = new XmlDocument();
                doc.Load(cfg);
                // The XPath takes the first add element with key AddOnPath under any appSettings
                // element in the document.
                XmlNode n = doc.SelectSingleNode("//appSettings/add[@key='AddOnPath']");
                if (n == null || n.Attributes == null) return "";
                XmlAttribute att = n.Attributes["value"];
                return att == null ? "" : (att.Value ?? "").Trim();
            }
            catch { return ""; }
        }

        public static IList<Sluzba> m_Sluzby(Log a_log)
        {
            List<Sluzba> lst = new List<Sluzba>();

            // Iba služby, ktorých spúšťaný súbor je dFeFakturaSvc.exe
            try
            {
                // Every subkey of Services is examined, drivers included; the ones that are not
                // wanted drop out through the ImagePath check.
                using (RegistryKey klZoznam = Registry.LocalMachine.OpenSubKey(
                           @"SYSTEM\CurrentControlSet\Services"))
                {
                    if (klZoznam == null) return lst;
                    foreach (string sMeno in klZoznam.GetSubKeyNames())
                    {
                        string sExe = m_ExeSluzby(klZoznam, sMeno);
                        if (sExe.Length == 0) continue;
                        // Služba sa pozná podľa súboru, nie podľa mena.
                        if (!string.Equals(Path.GetFileName(sExe), c_sSvcExe, StringComparison.OrdinalIgnoreCase)) continue;
                        lst.Add(new Sluzba { p_Meno = sMeno, p_Adresar = Path.GetDirectoryName(sExe) ?? "" });
                    }
                }
            }
            catch (Exception ex)
            {
                // Services found before the exception stay in the list and are still logged and
                // returned.
                a_log.m_Chyba("Zoznam služieb sa nepodarilo prečítať", ex);
            }

            foreach (Sluzba sls in lst)
                a_log.m_Riadok("  služba " + sls.p_Meno + "   " + sls.p_Adresar);
            if (lst.Count == 0)
                a_log.m_Riadok("  služba na tomto stroji žiadna - časť so službami sa preskočí.");
            return lst;
        }

        /// <summary>
        /// Returns "" when the subkey cannot be opened, has no ImagePath or throws.
        /// </summary>
        private static string m_ExeSluzby(RegistryKey a_klZoznam, string a_sMeno)
        {
            try
            {
                using (RegistryKey kl = a_klZoznam.OpenSubKey(a_sMeno))
                {
                    if (kl == null) return "";
                    object o = kl.GetValue("ImagePath");
                    if (o == null) return "";
                    return m_VyberCestu(o.ToString());
                }
            }
            catch { return ""; }
        }

        /// <summary>Z ImagePath vyberie čistú cestu k exe - zvláda úvodzovky aj argumenty.</summary>
        private static string m_VyberCestu(string a_s)
        {
            string s = (a_s ?? "").Trim();
            if (s.Length == 0) return "";
            // Quoted form: the text between the first two quotes is taken, so
            // `"C:\Svc\dFeFakturaSvc.exe" -x` gives C:\Svc\dFeFakturaSvc.exe. j <= 1 covers a
            // missing closing quote (j = -1) and an empty pair (j = 1); then only the quotes are
            // trimmed off.
            if (s[0] == '"')
            {
                int j = s.IndexOf('"', 1);
                return j <= 1 ? s.Trim('"') : s.Substring(1, j - 1);
            }
            // Unquoted form: the text is cut after the first ".exe", so `C:\Svc\dFeFakturaSvc.exe
            // /run` gives C:\Svc\dFeFakturaSvc.exe. Without ".exe", or with it at position 0, the
            // whole string is returned.
            int p = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return p <= 0 ? s : s.Substring(0, p + 4);
        }
    }
}
