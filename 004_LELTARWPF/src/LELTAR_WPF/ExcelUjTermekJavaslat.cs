/*
 * Holds a suggested name and item code for a new product, with null arguments stored as empty
 * strings.
 */
namespace LELTAR_WPF
{
    internal sealed class ExcelUjTermekJavaslat
    {
        internal ExcelUjTermekJavaslat(string nev, string cikkszam)
        {
            Nev = nev ?? "";
            Cikkszam = cikkszam ?? "";
        }

        internal string Nev { get; }
        internal string Cikkszam { get; }
    }
}
