/*
 * Forwards a request to open an invoice draft to SzamlaMegjelenitesKezelo.Megnyit, passing the
 * owner window, dataset, header item and optional success callback through unchanged.
 */
using System;
using System.Data;
using System.Windows;

namespace LELTAR_WPF;

/// <summary>
/// A számlatervezet megjelenítését a számla megjelenítéskezelőjére bízza.
/// </summary>
internal static class SzamlaTervezetMegjelenitesKezelo
{
    internal static void Megnyit(
        Window tulajdonos,
        DataSet adatbazis,
        BizonylatListaElem fejlec,
        Action sikeresAllapotvaltozas = null)
    {
        SzamlaMegjelenitesKezelo.Megnyit(tulajdonos, adatbazis, fejlec, sikeresAllapotvaltozas);
    }
}
