// Stand-in for the product's dFeFaktura.dll and dFeFakturaSvc.exe, built from this one file as a
// library and as an exe: the smallest assemblies that carry a file version, which dFePatch prints.
using System.Reflection;

[assembly: AssemblyFileVersion("2.0.0.0")]

namespace CALLAZA.EFAKTURY.Stub
{
    internal static class Faktura
    {
        private static void Main() { }
    }
}
