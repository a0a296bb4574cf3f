// Stand-in for the product's service installer dFeInstalSluzby.exe, which this machine lacks.
// dFePatch runs it as: dFeInstalSluzby.exe /upgrade /sluzba="NAME" /zdroj="DIR".
// It does the file part of an upgrade for real: finds the service's folder from
// HKLM\SYSTEM\CurrentControlSet\Services\NAME\ImagePath, backs the files it replaces up into that
// folder's PREV and copies the delivery's files from DIR into the folder. There is no service
// manager here, so it neither stops nor starts the service.
// Exit codes: 0 done, 1 missing or unknown parameters (nothing touched), 3 any other failure.
using System;
using System.IO;
using Microsoft.Win32;

namespace CALLAZA.EFAKTURY.Stub
{
    internal static class InstalSluzby
    {
        private static int Main(string[] a_args)
        {
            bool bUpgrade = false;
            string sSluzba = "", sZdroj = "";
            foreach (string sA in a_args)
            {
                if (sA == "/upgrade") bUpgrade = true;
                else if (sA.StartsWith("/sluzba=")) sSluzba = sA.Substring(8).Trim('"');
                else if (sA.StartsWith("/zdroj=")) sZdroj = sA.Substring(7).Trim('"');
                else { Console.Error.WriteLine("Neznámy parameter: " + sA); return 1; }
            }
            if (!bUpgrade || sSluzba.Length == 0 || sZdroj.Length == 0)
            {
                Console.Error.WriteLine("Použitie: dFeInstalSluzby.exe /upgrade /sluzba=\"MENO\" /zdroj=\"ADRESÁR\"");
                return 1;
            }

            try
            {
                string sExe;
                using (RegistryKey kl = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + sSluzba))
                    sExe = kl == null ? "" : Convert.ToString(kl.GetValue("ImagePath")).Trim();
                // ImagePath is either "C:\...\x.exe" args, quoted, or C:\...\x.exe args, bare.
                int p = sExe.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                sExe = sExe.StartsWith("\"") ? sExe.Split('"')[1] : p > 0 ? sExe.Substring(0, p + 4) : sExe;
                if (!File.Exists(sExe)) throw new Exception("služba " + sSluzba + " tu nie je nainštalovaná (" + sExe + ")");

                string sAdresar = Path.GetDirectoryName(sExe);
                string sPrev = Path.Combine(sAdresar, "PREV");
                Directory.CreateDirectory(sPrev);
                Console.WriteLine("upgrade služby " + sSluzba + " v " + sAdresar);
                foreach (string sSub in Directory.GetFiles(sZdroj))
                {
                    string sMeno = Path.GetFileName(sSub);
                    string sCiel = Path.Combine(sAdresar, sMeno);
                    if (File.Exists(sCiel))
                    {
                        File.Copy(sCiel, Path.Combine(sPrev, sMeno), true);
                        Console.WriteLine("odložený " + sMeno);
                    }
                    File.Copy(sSub, sCiel, true);
                    Console.WriteLine("nasadený " + sMeno);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Upgrade služby " + sSluzba + " zlyhal: " + ex.Message);
                return 3;
            }
        }
    }
}
