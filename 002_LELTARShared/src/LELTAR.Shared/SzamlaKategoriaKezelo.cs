/*
 * Exposes invoice-category rules from LELTAR.Szamlazas to the shared layer; each method forwards
 * to SzamlaKategoriaSzabalyok unchanged, except the document query, which first follows a
 * correction back to its base invoice and normalises that invoice's category.
 */
using System.Data;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

public static class SzamlaKategoriaKezelo
{
    public const string Normal = "NORMAL";
    public const string Egyszerusitett = "SIMPLIFIED";

    /// <summary>
    /// Corrections take the category of the invoice they correct, so the row passed in may not be
    /// the one whose category is read.
    /// </summary>
    public static string BizonylatKategoriaja(DataRow szamla)
        => SzamlaKategoriaSzabalyok.Normalizal(
            SzamlaPillanatkepFejlecOlvaso.OlvasAlapszamlaKategoriat(szamla));

    public static string Normalizal(string? kategoria)
        => SzamlaKategoriaSzabalyok.Normalizal(kategoria);

    public static bool EgyszerusitettEngedelyezett(string? fizetesiMod)
        => SzamlaKategoriaSzabalyok.EgyszerusitettEngedelyezett(fizetesiMod);

    public static bool EgyszerusitettEngedelyezett(
        string? fizetesiMod,
        decimal bruttoVegosszeg)
        => SzamlaKategoriaSzabalyok.EgyszerusitettEngedelyezett(
            fizetesiMod,
            bruttoVegosszeg);

    public static bool KategoriaEngedelyezett(string? kategoria, string? fizetesiMod)
        => SzamlaKategoriaSzabalyok.KategoriaEngedelyezett(kategoria, fizetesiMod);

    public static bool KategoriaEngedelyezett(
        string? kategoria,
        string? fizetesiMod,
        decimal bruttoVegosszeg)
        => SzamlaKategoriaSzabalyok.KategoriaEngedelyezett(
            kategoria,
            fizetesiMod,
            bruttoVegosszeg);
}
