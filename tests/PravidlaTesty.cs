/*
 * Exercises the program's rules in the test process, either through Stroj.m_Main, which returns
 * the exit code and hands back the log text, or by calling Ciele and Kopia directly and checking
 * the files left on disk. Every test here shares the one static Stroj.i_oVProcese tree, so each
 * test writes its own files under its own subfolder, such as "filtre" or "nasad". The "program"
 * collection keeps xUnit from running these tests in parallel with ProgramTesty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CALLAZA.EFAKTURY.Patch.Tests
{
    /// <summary>The rules the jobs rest on, through the program's own classes in the test process.</summary>
    [Collection("program")]
    public sealed class PravidlaTesty
    {
        /// <summary>
        /// A static instance, so files written by one test are still there for the next test.
        /// </summary>
        private readonly Stroj _oStroj = Stroj.i_oVProcese;

        private static string m_Zaloz(string a_sKoren, string a_sRel, string a_sObsah)
        {
            string s = Path.Combine(a_sKoren, a_sRel);
            // CreateDirectory builds every missing parent and does nothing if the folder exists,
            // so nested names like "x64/SQL/s.sql" need no setup.
            Directory.CreateDirectory(Path.GetDirectoryName(s));
            File.WriteAllText(s, a_sObsah);
            return s;
        }

        [Fact]
        public void m_Zamknute_NicNezmeni()
        {
            string sDll = Path.Combine(_oStroj.p_AddOn, "dFeFaktura.dll");
            string sLog;
            // FileShare.None holds an exclusive handle for the whole run. The program must detect
            // the lock, report the locked file, and leave the dll, the AddOn backup folder and the
            // service PREV folder untouched.
            using (new FileStream(sDll, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Equal(Program.c_iBeziAddOn, Stroj.m_Main(out sLog, "/auto"));

            Assert.Contains("zamknuté: " + sDll, sLog);
            Assert.Equal("dFeFaktura 1.0\n", File.ReadAllText(sDll));
            Assert.False(Directory.Exists(Path.Combine(_oStroj.p_AddOn, Kopia.c_sPrev)));
            Assert.False(Directory.Exists(_oStroj.m_Subor("SluzbaA", "PREV")));
        }

        [Fact]
        public void m_Parametre_Formy()
        {
            string sLog;
            // The dash form "-over" and a quoted /addon value are both accepted.
            Assert.Equal(Program.c_iHotovo, Stroj.m_Main(out sLog, "-over", "/auto", "/addon=\"" + _oStroj.p_AddOn + "\""));
            Assert.Contains("AddOn zo zadaného /addon: " + _oStroj.p_AddOn, sLog);
            Assert.Contains("LEN OVERENIE", sLog);

            Assert.Equal(Program.c_iZleParametre, Stroj.m_Main(out sLog, "/auto", "/=x"));
            Assert.Contains("CHYBA: Neznámy parameter: /=x", sLog);

            // A repeated /addon keeps the last value.
            Assert.Equal(Program.c_iHotovo, Stroj.m_Main(out sLog, "/over", "/auto", "/addon=" + _oStroj.m_Subor("SluzbaA"), "/addon=" + _oStroj.p_AddOn));
            // The log names the second path, not the SluzbaA one.
            Assert.Contains("AddOn zo zadaného /addon: " + _oStroj.p_AddOn, sLog);
            Assert.DoesNotContain("CHYBA", sLog);
        }

        [Fact]
        public void m_Ciele_SluzbyAAddOny()
        {
            using (Log oLog = new Log())
            {
                // The order of the services is not asserted, so both sides are sorted before they
                // are compared.
                IList<Sluzba> lstSluzieb = Ciele.m_Sluzby(oLog);
                // sluzbaa's ImagePath is quoted with an argument, sluzbab's bare with an argument.
                Assert.Equal(new[] { "sluzbaa " + _oStroj.m_Subor("SluzbaA"), "sluzbab " + _oStroj.m_Subor("SluzbaB") },
                             lstSluzieb.Select(o => o.p_Meno + " " + o.p_Adresar).OrderBy(s => s));

                // Found both under the SAP install path and in sluzbaa's config: counted once.
                Assert.Equal(new[] { _oStroj.p_AddOn }, Ciele.m_AddOny("", lstSluzieb, oLog));
                Assert.False(oLog.p_Chyba);

                // An explicit path that is only a service folder yields no AddOn and sets p_Chyba.
                Assert.Empty(Ciele.m_AddOny(_oStroj.m_Subor("SluzbaA"), lstSluzieb, oLog));
                Assert.True(oLog.p_Chyba);
            }
        }

        [Fact]
        public void m_Subory_Filtre()
        {
            string sZdroj = _oStroj.m_Subor("filtre");
            foreach (string sRel in new[] { "b.dll", "A.exe", "x.config", "x.CFG", "x.ini", "dFePatch.exe", "dFeFakturaPatch.txt",
                                            "SQL/s.sql", "Images/i.png", "_0/z.dll", "x64/n.dll", "x64/SQL/s.sql", "x64/y.config" })
                m_Zaloz(sZdroj, sRel, sRel);

            // Of the thirteen files, only the exe and dll files at the top and the dll and SQL
            // files under x64 are kept. Top-level SQL, Images, _0, the config, ini and txt files,
            // and dFePatch.exe are dropped. The result uses relative paths in a fixed order: A.exe
            // comes before b.dll even though b.dll was written first.
            Assert.Equal(new[] { "A.exe", "b.dll", Path.Combine("x64", "n.dll"), Path.Combine("x64", "SQL", "s.sql") }, Kopia.m_Subory(sZdroj));
        }

        [Fact]
        public void m_Nasad_VratiPriZlyhani()
        {
            string sZdroj = _oStroj.m_Subor("nasad", "zdroj"), sCiel = _oStroj.m_Subor("nasad", "ciel");
            m_Zaloz(sZdroj, "a.dll", "nový");
            m_Zaloz(sZdroj, "n.dll", "pridaný");
            string sA = m_Zaloz(sCiel, "a.dll", "starý");
            string sB = m_Zaloz(sCiel, "b.dll", "starý b");

            // b.dll is missing in the source, so its copy fails after a.dll has been replaced and
            // n.dll added.
            using (Log oLog = new Log())
            {
                Assert.False(Kopia.m_Nasad(sZdroj, sCiel, new[] { "a.dll", "n.dll", "b.dll" }, oLog));
                Assert.True(oLog.p_Chyba);
            }
            // After the failure, the replaced a.dll has its old content back and b.dll was never
            // touched.
            Assert.Equal("starý", File.ReadAllText(sA));
            Assert.Equal("starý b", File.ReadAllText(sB));
            // The file the run added is removed again.
            Assert.False(File.Exists(Path.Combine(sCiel, "n.dll")));
            // The backup taken before the replace stays in c_sPrev under the target.
            Assert.Equal("starý", File.ReadAllText(Path.Combine(sCiel, Kopia.c_sPrev, "a.dll")));
        }
    }
}
