/*
 * Runs the program as a separate process, the way its users do, and checks the exit code, the
 * captured output p_Vystup and the resulting files. xUnit builds a new instance for each test, so
 * each test gets a fresh Stroj tree, which Dispose then deletes recursively. m_Obsah reads a file
 * inside that tree. m_ZDodavky reads the matching file from src/PRENOS under Stroj.i_sKoren, so
 * deployed files can be compared byte for byte with the payload.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CALLAZA.EFAKTURY.Patch.Tests
{
    /// <summary>One test a job of the program, run as its users run it.</summary>
    [Collection("program")]
    public sealed class ProgramTesty : IDisposable
    {
        /// <summary>
        /// Created per test, so one test's deletions or deployments never reach another test.
        /// </summary>
        private readonly Stroj _oStroj = new Stroj();

        public void Dispose() { Directory.Delete(_oStroj.p_Adresar, true); }

        private string m_Obsah(params string[] a_asCesta) { return File.ReadAllText(_oStroj.m_Subor(a_asCesta)); }

        /// <summary>
        /// The expected content of a deployed file.
        /// </summary>
        private string m_ZDodavky(string a_sSubor) { return File.ReadAllText(Path.Combine(Stroj.i_sKoren, "src", "PRENOS", a_sSubor)); }

        [Fact]
        public void m_Pomoc_AjNeznamyParameter()
        {
            // Help prints the switch list and no CHYBA line, yet it still ends with
            // c_iZleParametre.
            Assert.Equal(Program.c_iZleParametre, _oStroj.m_Patch("/?"));
            Assert.Contains("/addon=", _oStroj.p_Vystup);
            Assert.DoesNotContain("CHYBA:", _oStroj.p_Vystup);

            // An unknown switch and a bare word are both rejected, and each rejection still prints
            // the help text.
            foreach (string sZly in new[] { "/xyz", "abc" })
            {
                Assert.Equal(Program.c_iZleParametre, _oStroj.m_Patch(sZly));
                Assert.Contains("CHYBA: Neznámy parameter: " + sZly, _oStroj.p_Vystup);
                Assert.Contains("/addon=", _oStroj.p_Vystup);
            }
        }

        [Fact]
        public void m_BezSpravcu_NicNerozbali()
        {
            string sExe = _oStroj.m_Subor("dFePatch.exe");
            File.Copy(Stroj.c_sExe, sExe);
            // Runs the copied exe through setpriv with other user and group ids and no
            // supplementary groups. The run must end with c_iNieSpravca and leave p_Temp empty.
            int iKod = _oStroj.m_Spusti("setpriv", "--reuid=65534 --regid=65534 --clear-groups mono \"" + sExe + "\" /auto", "");

            Assert.Equal(Program.c_iNieSpravca, iKod);
            Assert.Contains("CHYBA: Patch musí bežať ako správca", _oStroj.p_Vystup);
            Assert.Empty(Directory.GetFileSystemEntries(_oStroj.p_Temp));
        }

        [Fact]
        public void m_Dodavka_RozbaliVypiseVerzieAZmaze()
        {
            // Even /over unpacks the payload into a dFePatch_ folder under p_Temp, lists the
            // version of each file, and removes that folder again before exiting.
            Assert.Equal(Program.c_iHotovo, _oStroj.m_Patch("/over"));
            Assert.Contains("dodávka rozbalená do " + Path.Combine(_oStroj.p_Temp, "dFePatch_"), _oStroj.p_Vystup);
            Assert.Matches(@"dFeFaktura\.dll +2\.0\.0\.0", _oStroj.p_Vystup);
            Assert.Matches(@"dFeFakturaSvc\.exe +2\.0\.0\.0", _oStroj.p_Vystup);
            Assert.Empty(Directory.GetFileSystemEntries(_oStroj.p_Temp));
        }

        [Fact]
        public void m_Hladanie_NicNenajdene()
        {
            // With the registry tree gone no services are found, and the /addon path lacks
            // AB1A.exe, so both error lines appear and the run ends with c_iZlyhalo.
            Directory.Delete(_oStroj.p_Registre, true);
            Assert.Equal(Program.c_iZlyhalo, _oStroj.m_Patch("/auto /addon=\"" + _oStroj.m_Subor("SluzbaA") + "\""));
            Assert.Contains("CHYBA: V zadanom /addon nie je AB1A.exe", _oStroj.p_Vystup);
            Assert.Contains("CHYBA: Na tomto stroji nie je ani AddOn, ani služba", _oStroj.p_Vystup);
        }

        [Fact]
        public void m_LenOver_NajdeVsetkoANicNezmeni()
        {
            Assert.Equal(Program.c_iHotovo, _oStroj.m_Patch("/over"));
            Assert.Contains("služba sluzbaa   " + _oStroj.m_Subor("SluzbaA"), _oStroj.p_Vystup);
            Assert.Contains("služba sluzbab   " + _oStroj.m_Subor("SluzbaB"), _oStroj.p_Vystup);
            Assert.DoesNotContain("spooler", _oStroj.p_Vystup);
            // Matching up to the newline makes the check count exactly one AddOn line, so a path
            // found twice must be printed once.
            Assert.Single(Regex.Matches(_oStroj.p_Vystup, "AddOn: " + Regex.Escape(_oStroj.p_AddOn) + "\n"));
            Assert.Contains("upgradovala by sa sluzbab", _oStroj.p_Vystup);

            // Nothing changes: the dll keeps its old content, no service installer is copied, and
            // no PREV folder appears.
            Assert.Equal("dFeFaktura 1.0\n", m_Obsah(_oStroj.p_AddOn, "dFeFaktura.dll"));
            Assert.False(File.Exists(Path.Combine(_oStroj.p_AddOn, "dFeInstalSluzby.exe")));
            Assert.False(Directory.Exists(_oStroj.m_Subor("SluzbaA", "PREV")));
        }

        [Fact]
        public void m_Potvrdenie_NKonci()
        {
            // script -qec runs mono under a pseudo-terminal, so the confirmation prompt is shown.
            // The first input line answers N, and the second newline answers the closing ENTER
            // prompt.
            int iKod = _oStroj.m_Spusti("script", "-qec \"mono '" + Stroj.c_sExe + "'\" /dev/null", "N\n\n");

            Assert.Equal(Program.c_iZrusene, iKod);
            Assert.Contains("Nasadiť? [A/N]", _oStroj.p_Vystup);
            Assert.Contains("ZRUŠENÉ", _oStroj.p_Vystup);
            Assert.Contains("Stlač ENTER", _oStroj.p_Vystup);
            Assert.Equal("dFeFaktura 1.0\n", m_Obsah(_oStroj.p_AddOn, "dFeFaktura.dll"));
            Assert.False(Directory.Exists(_oStroj.m_Subor("SluzbaA", "PREV")));
        }

        [Fact]
        public void m_Nasadenie_AddOnu()
        {
            Assert.Equal(Program.c_iHotovo, _oStroj.m_Patch("/auto"));
            Assert.Equal(m_ZDodavky("dFeFaktura.dll"), m_Obsah(_oStroj.p_AddOn, "dFeFaktura.dll"));
            Assert.Equal(m_ZDodavky(Path.Combine("x64", "native.dll")), m_Obsah(_oStroj.p_AddOn, "x64", "native.dll"));
            Assert.Equal("dFeFaktura 1.0\n", m_Obsah(_oStroj.p_AddOn, Kopia.c_sPrev, "dFeFaktura.dll"));
            // A top-level SQL folder from the payload is not copied into the AddOn.
            Assert.False(Directory.Exists(Path.Combine(_oStroj.p_AddOn, "SQL")));
        }

        [Fact]
        public void m_Sluzby_Upgradnute()
        {
            Assert.Equal(Program.c_iHotovo, _oStroj.m_Patch("/auto"));
            foreach (string sSluzba in new[] { "SluzbaA", "SluzbaB" })
            {
                Assert.Equal(m_ZDodavky("dFeFakturaSvc.exe"), m_Obsah(sSluzba, "dFeFakturaSvc.exe"));
                // Each service folder keeps its replaced exe in PREV.
                Assert.Equal("dFeFakturaSvc 1.0\n", m_Obsah(sSluzba, "PREV", "dFeFakturaSvc.exe"));
            }
            Assert.Contains("  | upgrade služby sluzbab v " + _oStroj.m_Subor("SluzbaB"), _oStroj.p_Vystup);
            Assert.Contains("=== HOTOVO ===", _oStroj.p_Vystup);
        }

        [Fact]
        public void m_Sluzby_ZlyhanieJednejNezastaviDalsiu()
        {
            // The instance that the program tries first is broken: its service exe is gone.
            string sPrva = Directory.GetDirectories(Path.Combine(_oStroj.p_Registre, "LocalMachine", "system", "currentcontrolset", "services"))
                                    .Select(Path.GetFileName).First(s => s.StartsWith("sluzba"));
            // Maps the lowercase registry key name to the folder name used in the tree.
            string sDalsia = sPrva == "sluzbaa" ? "SluzbaB" : "SluzbaA";
            File.Delete(_oStroj.m_Subor(sPrva == "sluzbaa" ? "SluzbaA" : "SluzbaB", "dFeFakturaSvc.exe"));

            Assert.Equal(Program.c_iZlyhalo, _oStroj.m_Patch("/auto"));
            Assert.Contains("  ! Upgrade služby " + sPrva + " zlyhal", _oStroj.p_Vystup);
            // The failed instance is reported with code 3 and the place its original files were
            // kept. The other instance is still upgraded, and the run ends with c_iZlyhalo.
            Assert.Contains("CHYBA: Inštancia " + sPrva + " sa neupgradovala (kód 3). Pôvodné súbory sú v ", _oStroj.p_Vystup);
            Assert.Equal(m_ZDodavky("dFeFakturaSvc.exe"), m_Obsah(sDalsia, "dFeFakturaSvc.exe"));
            Assert.Contains("DOKONČENÉ S CHYBOU", _oStroj.p_Vystup);
        }

        [Fact]
        public void m_Log_KazdyRiadok()
        {
            Assert.Equal(Program.c_iHotovo, _oStroj.m_Patch("/over"));
            // TrimEnd drops the final newline, so the last element is the "Log: " line that gives
            // the log path.
            string[] asRiadky = _oStroj.p_Vystup.TrimEnd().Split('\n');
            string sLog = asRiadky.Last().Substring("Log: ".Length);
            Assert.Matches(@"dFePatch_\d{8}_\d{6}\.log$", sLog);
            string sObsah = File.ReadAllText(sLog);
            // Every section line and every indented detail line printed to the console must also
            // appear in the log file.
            foreach (string sRiadok in asRiadky.Where(s => s.Contains("===") || s.StartsWith("  ")))
                Assert.Contains(sRiadok, sObsah);
        }
    }
}
