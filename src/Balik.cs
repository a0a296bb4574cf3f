/*
 * Unpacks the delivery that is embedded as a manifest resource into a new temp folder, logs the
 * versions of its two main binaries, and finally removes that folder. m_Rozbal must run first,
 * because the path it returns is the input for m_Popis, for the rest of the deployment and, at the
 * end, for m_Zmaz.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace CALLAZA.EFAKTURY.Patch
{
    /// <summary>
    /// Samotný patch je jeden .exe, v ktorom je vložená celá dodávka ako PRENOS.zip.
    /// </summary>
    internal static class Balik
    {
        /// <summary>
        /// Must match the manifest resource name given at build time; if no resource has this name,
        /// m_Rozbal throws before anything is extracted.
        /// </summary>
        private const string c_sZdroj = "dFePatch.PRENOS.zip";

        /// <summary>Rozbalí dodávku do dočasného adresára a vráti jeho cestu.</summary>
        public static string m_Rozbal(Log a_log)
        {
            // The folder name has only seconds resolution, so two runs started in the same second
            // get the same folder; CreateDirectory does not fail if the folder already exists.
            string sCiel = Path.Combine(Path.GetTempPath(),
                                        "dFePatch_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(sCiel);

            string sZip = Path.Combine(sCiel, "PRENOS.zip");
            // The resource is first written to disk as a file, because ZipFile.ExtractToDirectory
            // takes a path and not a stream.
            using (Stream stm = Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream(c_sZdroj))
            {
                if (stm == null)
                    throw new Exception("V tomto .exe nie je vložená dodávka (dFePatch.PRENOS.zip)." + Environment.NewLine +
                                        "Patch bol preložený bez obsahu adresára PRENOS - nedá sa ním nič nasadiť.");
                using (FileStream fs = File.Create(sZip)) stm.CopyTo(fs);
            }
            ZipFile.ExtractToDirectory(sZip, sCiel);
            // A failed delete is ignored; the zip then stays in the folder and is removed later
            // with it by the recursive delete in m_Zmaz.
            try { File.Delete(sZip); } catch { }

            a_log.m_Riadok("  dodávka rozbalená do " + sCiel);
            return sCiel;
        }

        /// <summary>Čo dodávka obsahuje - verzie hlavných binárok.</summary>
        public static void m_Popis(string a_sZdroj, Log a_log)
        {
            a_log.m_Riadok("  dFeFaktura.dll     " + m_Verzia(Path.Combine(a_sZdroj, "dFeFaktura.dll")));
            a_log.m_Riadok("  dFeFakturaSvc.exe  " + m_Verzia(Path.Combine(a_sZdroj, "dFeFakturaSvc.exe")));
        }

        private static string m_Verzia(string a_sSubor)
        {
            try
            {
                // A missing file is reported as text, so that m_Popis still logs the other binary.
                if (!File.Exists(a_sSubor)) return "CHÝBA V DODÁVKE";
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(a_sSubor);
                return (fv.FileVersion ?? "(bez verzie)") + "   " +
                       new FileInfo(a_sSubor).LastWriteTime.ToString("dd.MM.yyyy HH:mm");
            }
            catch { return "(nedá sa prečítať)"; }
        }

        public static void m_Zmaz(string a_sAdresar, Log a_log)
        {
            // A failure is only logged with m_Riadok and not m_Chyba, so it does not set p_Chyba
            // and does not fail the run.
            try { if (Directory.Exists(a_sAdresar)) Directory.Delete(a_sAdresar, true); }
            catch (Exception ex) { a_log.m_Riadok("! dočasný adresár sa nepodarilo zmazať (" + a_sAdresar + "): " + ex.Message); }
        }
    }
}
