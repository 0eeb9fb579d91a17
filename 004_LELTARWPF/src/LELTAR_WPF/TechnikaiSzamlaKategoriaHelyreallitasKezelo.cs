/*
 * Decides whether the local invoice category must be rewritten to match the printed one, and
 * performs that write on a DataRow. Both sides are first normalised through the rule class.
 * Unknown values never trigger a change, and the writer refuses to store one. Helyreallit only
 * assigns the cell, so saving the row is left to the caller.
 */
using System;
using System.Data;

namespace LELTAR_WPF;

/// <summary>
/// A helyi számlasor kategóriáját a ténylegesen nyomtatott kategóriára állítja.
///
/// Ez a segédosztály nem a NAV felé küld, hanem
/// kizárólag a helyi adatbázis rekordját rendezi.
/// </summary>
internal static class TechnikaiSzamlaKategoriaHelyreallitasKezelo
{
    internal static bool Szukseges(
        string helyiKategoria,
        string tenylegesNyomatKategoria)
    {
        string helyi = TechnikaiErvenytelenitesSzabaly
            .NormalizalIsmertKategoriat(helyiKategoria);

        string nyomat = TechnikaiErvenytelenitesSzabaly
            .NormalizalIsmertKategoriat(tenylegesNyomatKategoria);

        // Same test as NavEsNyomtatottKategoriaElter: local "normal" with printed "SIMPLIFIED"
        // returns true, and an unknown value on either side returns false.
        return helyi.Length > 0
            && nyomat.Length > 0
            && !string.Equals(helyi, nyomat, StringComparison.Ordinal);
    }

    /// <summary>
    /// Preconditions are checked in order: the row is in a table, the column is present, and the
    /// category is known. Each failure throws before anything is written.
    /// </summary>
    internal static void Helyreallit(
        DataRow szamlaSor,
        string tenylegesNyomatKategoria)
    {
        if (szamlaSor?.Table == null)
        {
            throw new ArgumentNullException(nameof(szamlaSor));
        }

        if (!szamlaSor.Table.Columns.Contains("szamla_kategoria"))
        {
            throw new InvalidOperationException(
                "A számla táblájából hiányzik a szamla_kategoria oszlop.");
        }

        string nyomat = TechnikaiErvenytelenitesSzabaly
            .NormalizalIsmertKategoriat(tenylegesNyomatKategoria);

        if (nyomat.Length == 0)
        {
            throw new InvalidOperationException(
                "A ténylegesen nyomtatott számlakategória nem ismert.");
        }

        // The canonical upper-case value is stored, never the raw input.
        szamlaSor["szamla_kategoria"] = nyomat;
    }
}
