using System.Data;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet
{
    /// <summary>A javítás csak akkor menthető, ha a bevételezés a piszkozat készítése óta nem változott
    /// (a forrás ujjlenyomata ugyanaz), különben a piszkozat elavult.</summary>
    private static void EllenorizForrasUjjlenyomatot(DataSet db, TermekJavitas javitas)
    {
        // A null BevetelezesId becomes 0 through GetValueOrDefault, so the fingerprint is then
        // taken for id 0.
        if (javitas.ForrasUjjlenyomat != MunkalapPiszkozatSzerializalo.ForrasUjjlenyomat(
                db, "NavBevetelezesJavitas", javitas.Adatok.BevetelezesId.GetValueOrDefault()))
            throw new ElavultJavitasiPiszkozatKivetel();
    }
}
