using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CALLAZA.EFAKTURY.Patch.Tests
{
    /// <summary>
    /// The unpack folder and the log are named to the second, so the tests that run the program,
    /// as a process or through Program.Main, go one at a time.
    /// </summary>
    [CollectionDefinition("program", DisableParallelization = true)]
    public sealed class ProgramKolekcia { }

    /// <summary>
    /// A fresh sample machine laid out by stubs/stroj.sh in its own temp folder, and the built
    /// dFePatch.exe run on it under Mono, with its own temp folder.
    /// </summary>
    internal sealed class Stroj
    {
        public static readonly string c_sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dFePatch.exe");

        /// <summary>The checkout: the first folder above the tests' output that holds stubs/.</summary>
        public static readonly string i_sKoren = m_Koren(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Mono reads MONO_REGISTRY_PATH once per process, so the tests that run the program's
        /// code in the test process share this one machine.
        /// </summary>
        public static readonly Stroj i_oVProcese = m_VProcese();

        public string p_Adresar { get; private set; }
        public string p_Temp { get; private set; }
        public string p_AddOn { get { return Path.Combine(p_Adresar, "SAP", "AddOns", "CALLAZA", "AB1A", "X64Client"); } }
        public string p_Registre { get { return Path.Combine(p_Adresar, "registry"); } }
        public string p_Vystup { get; private set; }

        public Stroj()
        {
            p_Adresar = Path.Combine(Path.GetTempPath(), "dFePatchTest_" + Guid.NewGuid().ToString("N"));
            p_Temp = Path.Combine(p_Adresar, "tmp");
            Directory.CreateDirectory(p_Temp);
            Assert.Equal(0, m_Spusti("bash", "\"" + Path.Combine(i_sKoren, "stubs", "stroj.sh") + "\" \"" + p_Adresar + "\"", ""));
        }

        private static string m_Koren(string a_sAdresar)
        {
            return Directory.Exists(Path.Combine(a_sAdresar, "stubs")) ? a_sAdresar : m_Koren(Path.GetDirectoryName(a_sAdresar.TrimEnd('/')));
        }

        private static Stroj m_VProcese()
        {
            Stroj oStroj = new Stroj();
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", oStroj.p_Registre);
            return oStroj;
        }

        public string m_Subor(params string[] a_asCesta) { return Path.Combine(p_Adresar, Path.Combine(a_asCesta)); }

        /// <summary>Runs dFePatch.exe under Mono with its input redirected, so it never asks.</summary>
        public int m_Patch(string a_sArgs) { return m_Spusti("mono", "\"" + c_sExe + "\" " + a_sArgs, ""); }

        public int m_Spusti(string a_sProgram, string a_sArgs, string a_sVstup)
        {
            ProcessStartInfo oStart = new ProcessStartInfo(a_sProgram, a_sArgs);
            oStart.UseShellExecute = false;
            oStart.RedirectStandardInput = true;
            oStart.RedirectStandardOutput = true;
            oStart.RedirectStandardError = true;
            oStart.EnvironmentVariables["MONO_IOMAP"] = "all";
            oStart.EnvironmentVariables["MONO_REGISTRY_PATH"] = p_Registre;
            oStart.EnvironmentVariables["TMPDIR"] = p_Temp;
            using (Process oPs = Process.Start(oStart))
            {
                oPs.StandardInput.Write(a_sVstup);
                oPs.StandardInput.Close();
                var oChyby = oPs.StandardError.ReadToEndAsync();
                p_Vystup = oPs.StandardOutput.ReadToEnd() + oChyby.Result;
                oPs.WaitForExit();
                return oPs.ExitCode;
            }
        }

        /// <summary>
        /// Program.Main in the test process. Mono's Console.OutputEncoding replaces Console.Out, so
        /// the output is read back from the log that the run leaves beside dFePatch.exe.
        /// </summary>
        public static int m_Main(out string a_sLog, params string[] a_args)
        {
            int iKod = Program.Main(a_args);
            a_sLog = File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(typeof(Program).Assembly.Location), "dFePatch_*.log")
                                               .OrderBy(File.GetLastWriteTimeUtc).Last());
            return iKod;
        }
    }
}
