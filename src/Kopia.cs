/*
 * Turns the extracted delivery into a list of relative file paths, checks that each target file or
 * folder can be written, and then copies the files with a backup and a rollback. The intended
 * order is m_Subory, then m_Zamknute and m_Nasad on one target, with the same list passed to both,
 * because every path is combined with both the source root and the target root. Before anything is
 * overwritten, the existing target files are copied into the _PATCH_PREV folder inside the target
 * itself. If any step throws, the files backed up so far are copied back and the files that are
 * new are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CALLAZA.EFAKTURY.Patch
{
    internal static class Kopia
    {
        /// <summary>
        /// This folder sits inside each target and holds the files as they were before the latest
        /// deployment.
        /// </summary>
        public const string c_sPrev = "_PATCH_PREV";

        /// <summary>Relatívne cesty všetkých súborov v zdroji (zoradené bez ohľadu na veľké/malé písmená).</summary>
        public static IList<string> m_Subory(string a_sZdroj)
        {
            List<string> lst = new List<string>();
            m_Zober(a_sZdroj, a_sZdroj, lst);
            // Sorting gives the same order for the checks and the copies, whatever order the file
            // system lists the files in.
            lst.Sort(StringComparer.OrdinalIgnoreCase);
            return lst;
        }

        private static void m_Zober(string a_sKoren, string a_sAdresar, IList<string> a_lst)
        {
            // Errors from listing a folder are not caught here; they go to the caller of m_Subory.
            foreach (string sSub in Directory.GetFiles(a_sAdresar))
            {
                if (m_JePrilohaKonfiguracie(sSub)) continue;   // *.config, *.cfg, *.ini sa nenasadzujú
                if (m_JeToPatchSam(sSub)) continue;            // samotný patch sa nikdy nekopíruje
                a_lst.Add(m_Relativne(a_sKoren, sSub));
            }
            foreach (string sAdr in Directory.GetDirectories(a_sAdresar))
            {
                // V koreni dodávky sa vynechávajú adresáre Images, SQL a _0.
                if (string.Equals(a_sKoren, a_sAdresar, StringComparison.OrdinalIgnoreCase) &&
                    m_JeVynechany(Path.GetFileName(sAdr))) continue;
                m_Zober(a_sKoren, sAdr, a_lst);
            }
        }

        /// <summary>
        /// Names of top-level folders of the delivery that are never deployed; compared
        /// case-insensitively.
        /// </summary>
        private static readonly string[] i_asBezAdresarov = { "Images", "SQL", "_0" };

        private static bool m_JeVynechany(string a_sMeno)
        {
            foreach (string s in i_asBezAdresarov)
                if (string.Equals(s, a_sMeno, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool m_JeToPatchSam(string a_sSubor)
        {
            string sMeno = Path.GetFileName(a_sSubor) ?? "";
            // The check applies at any depth and to any file name with these prefixes, so a file
            // like dFePatchNotes.txt is skipped too.
            return sMeno.StartsWith("dFeFakturaPatch", StringComparison.OrdinalIgnoreCase)
                || sMeno.StartsWith("dFePatch", StringComparison.OrdinalIgnoreCase);
        }

        private static bool m_JePrilohaKonfiguracie(string a_sSubor)
        {
            // The extension includes the dot and is only the last one, so a.exe.config gives
            // ".config" and is skipped.
            string sPripona = Path.GetExtension(a_sSubor) ?? "";
            foreach (string s in i_asBezPripon)
                if (string.Equals(s, sPripona, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static readonly string[] i_asBezPripon = { ".config", ".cfg", ".ini" };

        private static string m_Relativne(string a_sKoren, string a_sCesta)
        {
            // Example: with the root C:\T\dFePatch_x, the file C:\T\dFePatch_x\bin\a.dll gives
            // bin\a.dll. A path outside the root falls back to just its file name.
            string sPredpona = a_sKoren.TrimEnd('\\') + Path.DirectorySeparatorChar;
            return a_sCesta.StartsWith(sPredpona, StringComparison.OrdinalIgnoreCase)
                 ? a_sCesta.Substring(sPredpona.Length)
                 : Path.GetFileName(a_sCesta);
        }

        /// <summary>Ktoré cieľové súbory sa nedajú prepísať / ktoré adresáre sa nedajú zapisovať.</summary>
        public static IList<string> m_Zamknute(string a_sCiel, IList<string> a_lstSuborov)
        {
            // Collects existing target files that cannot be opened exclusively for writing, plus
            // folders where a new file cannot be created, each folder only once.
            List<string> lstProblem = new List<string>();

            foreach (string sRel in a_lstSuborov)
            {
                string sCilSub = Path.Combine(a_sCiel, sRel);
                if (File.Exists(sCilSub))
                {
                    if (!m_DaSaPisat(sCilSub)) lstProblem.Add(sCilSub);
                    continue;
                }

                // Súbor neexistuje - overí sa, že sa dá založiť (adresár je zapisovateľný).
                string sAdr = Path.GetDirectoryName(sCilSub) ?? a_sCiel;
                if (!m_DaSaZalozit(sAdr)) m_PridajRaz(lstProblem, sAdr);
            }
            return lstProblem;
        }

        private static bool m_DaSaPisat(string a_sSubor)
        {
            try
            {
                // Opening with FileShare.None fails while another process holds the file open, and
                // also when the file cannot be written. FileMode.Open with write access does not
                // truncate, so the content stays as it is.
                using (new FileStream(a_sSubor, FileMode.Open, FileAccess.Write, FileShare.None))
                    return true;
            }
            catch { return false; }
        }

        private static bool m_DaSaZalozit(string a_sAdresar)
        {
            try
            {
                // This check creates missing target folders, and they stay in place even if the
                // deployment does not go ahead.
                Directory.CreateDirectory(a_sAdresar);
                // A random name with CreateNew cannot overwrite an existing file; the probe file
                // is deleted right away.
                string sTest = Path.Combine(a_sAdresar, "dfepatch_" + Guid.NewGuid().ToString("N") + ".tmp");
                using (new FileStream(sTest, FileMode.CreateNew, FileAccess.Write)) { }
                File.Delete(sTest);
                return true;
            }
            catch { return false; }
        }

        private static void m_PridajRaz(IList<string> a_lst, string a_s)
        {
            foreach (string s in a_lst)
                if (string.Equals(s, a_s, StringComparison.OrdinalIgnoreCase)) return;
            a_lst.Add(a_s);
        }

        /// <summary>
        /// Súbory pôvodného cieľa sa pred prepisom odložia do _PATCH_PREV.
        /// Pri neúspechu sa skúsi vrátiť všetko späť.
        /// </summary>
        public static bool m_Nasad(string a_sZdroj, string a_sCiel, IList<string> a_lstSuborov, Log a_log)
        {
            string sPrev = Path.Combine(a_sCiel, c_sPrev);
            List<string> lstOdlozene = new List<string>();
            List<string> lstNove = new List<string>();

            // Clearing the old backup happens inside the try; if it fails, the rollback runs with
            // both lists empty and only logs that nothing was changed. Only one backup is kept,
            // the state before the latest run.
            try
            {
                // Predchádzajúci zálohovací adresár sa vyprázdni a začne sa odznova.
                m_VycistiPrev(sPrev);

                foreach (string sRel in a_lstSuborov)
                {
                    string sCilSub = Path.Combine(a_sCiel, sRel);
                    // Only files that already exist have anything to back up; new files are
                    // tracked later in lstNove.
                    if (!File.Exists(sCilSub)) continue;

                    string sZaloha = Path.Combine(sPrev, sRel);
                    // The relative path can contain subfolders, so the backup folder is created
                    // for each file.
                    Directory.CreateDirectory(Path.GetDirectoryName(sZaloha));
                    File.Copy(sCilSub, sZaloha, true);
                    // An entry is added only after its copy succeeds, so the rollback restores only
                    // files that have a backup.
                    lstOdlozene.Add(sRel);
                }
                a_log.m_Riadok("  pôvodné súbory odložené do " + sPrev + "   (" + lstOdlozene.Count + ")");

                int nNasadenych = 0;
                // The copy pass starts only after every backup has succeeded, so a failure while
                // backing up leaves every target file untouched.
                foreach (string sRel in a_lstSuborov)
                {
                    string sCilSub = Path.Combine(a_sCiel, sRel);
                    // Folders created here for new files are not removed by the rollback.
                    Directory.CreateDirectory(Path.GetDirectoryName(sCilSub));
                    // A file that did not exist before is removed again by the rollback.
                    if (!File.Exists(sCilSub)) lstNove.Add(sRel);
                    // The source is read under the same relative path, so the list must come from
                    // m_Subory of the same source.
                    File.Copy(Path.Combine(a_sZdroj, sRel), sCilSub, true);
                    nNasadenych++;
                }
                a_log.m_Riadok("  nasadené súbory: " + nNasadenych);
                return true;
            }
            catch (Exception ex)
            {
                a_log.m_Chyba("Nasadenie do " + a_sCiel + " zlyhalo", ex);
                // The rollback uses the lists as far as they were filled. File.Delete does not
                // throw for a missing file, so a new file whose copy failed is not counted as an
                // error.
                m_Vrat(sPrev, a_sCiel, lstOdlozene, lstNove, a_log);
                return false;
            }
        }

        private static void m_VycistiPrev(string a_sPrev)
        {
            if (Directory.Exists(a_sPrev)) Directory.Delete(a_sPrev, true);
            Directory.CreateDirectory(a_sPrev);
        }

        private static void m_Vrat(string a_sPrev, string a_sCiel, IList<string> a_lstOdlozene, IList<string> a_lstNove, Log a_log)
        {
            // With both lists empty, nothing in the target was changed.
            if (a_lstOdlozene.Count == 0 && a_lstNove.Count == 0)
            {
                a_log.m_Riadok("  vracať nie je čo - nič sa ešte neprepísalo.");
                return;
            }

            a_log.m_Riadok("  vraciam pôvodné súbory z " + a_sPrev);
            int nChyb = 0;
            foreach (string sRel in a_lstOdlozene)
            {
                // Restored files are copied from the backup, so the backup stays in _PATCH_PREV
                // afterwards.
                try { File.Copy(Path.Combine(a_sPrev, sRel), Path.Combine(a_sCiel, sRel), true); }
                catch { nChyb++; }
            }
            foreach (string sRel in a_lstNove)
            {
                try { File.Delete(Path.Combine(a_sCiel, sRel)); }
                catch { nChyb++; }
            }
            // Any failed restore or delete is reported with m_Chyba, which sets p_Chyba.
            if (nChyb == 0)
                a_log.m_Riadok("  vrátené - adresár je v pôvodnom stave.");
            else
                a_log.m_Chyba("Vrátiť sa nepodarilo " + nChyb + " súborov. ADRESÁR JE V ZMIEŠANOM STAVE a treba to " +
                              "dorobiť ručne: skopíruj všetko z " + a_sPrev + " späť do " + a_sCiel + ".");
        }
    }
}
