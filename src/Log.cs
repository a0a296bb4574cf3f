/*
 * Writes each message to the console and, when a file could be opened, to a UTF-8 log file with a
 * BOM, named after the exe and the start time. The folder of the exe is tried first and then the
 * temp folder. p_Chyba stays true from the first reported error on, so the caller can tell at the
 * end whether anything failed. Dispose closes the file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace CALLAZA.EFAKTURY.Patch
{
    /// <summary>Výstup pre konzolu aj do súboru vedľa .exe.</summary>
    internal sealed class Log : IDisposable
    {
        /// <summary>
        /// Null when no folder was writable; lines then go to the console only.
        /// </summary>
        private StreamWriter _w;

        public Log()
        {
            // Log je pomenovaný podľa mena patchu a času spustenia.
            string sMeno = m_MenoExe() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log";
            // Log ide vedľa .exe, do %TEMP% len ak adresár patchu nie je zapisovateľný.
            foreach (string sAdr in new[] { m_AdresarExe(), Path.GetTempPath() })
            {
                try
                {
                    if (string.IsNullOrEmpty(sAdr)) continue;
                    // The file is overwritten, not appended to, and UTF8Encoding(true) writes a
                    // BOM.
                    _w = new StreamWriter(Path.Combine(sAdr, sMeno), false, new UTF8Encoding(true));
                    // AutoFlush writes every line at once, so the log is complete up to the last
                    // line even if the process ends abruptly.
                    _w.AutoFlush = true;
                    p_Subor = Path.Combine(sAdr, sMeno);
                }
                catch { _w = null; continue; }
                // The loop stops at the first folder that works; if none works, p_Subor stays
                // null.
                break;
            }
        }

        public string p_Subor { get; private set; }
        public bool p_Chyba { get; private set; }

        public void m_Riadok(string a_s)
        {
            Console.WriteLine(a_s);
            // Errors while writing the file are swallowed so that logging never breaks the run;
            // the console still gets the line.
            try { if (_w != null) _w.WriteLine(a_s); } catch { }
        }

        public void m_Nadpis(string a_s) { m_Riadok(""); m_Riadok("=== " + a_s + " ==="); }

        /// <summary>
        /// The flag is never reset, so one error marks the whole run as failed.
        /// </summary>
        public void m_Chyba(string a_s) { p_Chyba = true; m_Riadok("CHYBA: " + a_s); }

        /// <summary>
        /// A null exception yields the message followed by ": " and nothing else.
        /// </summary>
        public void m_Chyba(string a_s, Exception a_ex) { m_Chyba(a_s + ": " + (a_ex == null ? "" : a_ex.Message)); }

        public static string m_MenoExe()
        {
            try
            {
                string s = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
                return string.IsNullOrEmpty(s) ? "dFePatch" : s;
            }
            catch { return "dFePatch"; }
        }

        public static string m_AdresarExe()
        {
            // An empty result is skipped by the IsNullOrEmpty check in the constructor, so only
            // the temp folder is tried.
            try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ""; }
            catch { return ""; }
        }

        public void Dispose() { try { if (_w != null) _w.Dispose(); } catch { } _w = null; }
    }
}
