/*
 * Checks that the per-product stock held in the leltar table equals the sum of stock changes in
 * the tranzakciok table, and returns the first problem found as a message or throws it as an
 * InvalidDataException. The check runs in a fixed order: table and column structure, then the
 * outgoing-stock invariant from NavKimenoKeszletKezelo, then a per-product quantity map built from
 * leltar, then per-product sums from tranzakciok, and finally their comparison. Each check stops
 * at the first problem. The full variant then also checks the purchase-price cache, while the
 * quantity-only variant stops after the comparison.
 */
using System.Data;
using System.IO;

namespace LELTAR.Shared;

/// <summary>
/// A leltár listájáról gyorsan elérhető készletnyilvántartás és a tranzakciónapló
/// egyenlőségének központi ellenőrzése.
/// </summary>
public static class KeszletInvariansKezelo
{
    /// <summary>
    /// Runs every check, including the purchase-price cache, and throws on the first problem.
    /// </summary>
    public static void Ellenoriz(DataSet adatbazis)
        => Ellenoriz(adatbazis, true);

    /// <summary>
    /// Skips the purchase-price cache step, so only structure, outgoing stock and quantities must
    /// agree.
    /// </summary>
    public static void EllenorizKeszletMennyiseget(DataSet adatbazis)
        => Ellenoriz(adatbazis, false);

    private static void Ellenoriz(DataSet adatbazis, bool beszerzesiArCacheEllenorzese)
    {
        var hiba = KeresHibat(adatbazis, beszerzesiArCacheEllenorzese);
        // A message that is empty or only whitespace also counts as no problem.
        if (!string.IsNullOrWhiteSpace(hiba))
            throw new InvalidDataException("A készletpillanatkép és a tranzakciótörténet eltér.\r\n\r\n" + hiba);
    }

    /// <summary>
    /// Non-throwing form of the full check: null means consistent, any other value is the first
    /// problem found.
    /// </summary>
    public static string? KeresHibat(DataSet adatbazis)
        => KeresHibat(adatbazis, true);

    private static string? KeresHibat(DataSet adatbazis, bool beszerzesiArCacheEllenorzese)
    {
        if (adatbazis == null)
            return "Az adatbázis nem lehet null.";

        var leltar = adatbazis.Tables["leltar"];
        var tranzakciok = adatbazis.Tables["tranzakciok"];

        // Structure is checked first, so the later column reads and the null-forgiving table
        // references cannot fail on a missing table or column.
        var szerkezeti = KeresSzerkezetiHibat(leltar, tranzakciok); if (szerkezeti != null) return szerkezeti;
        // Only an InvalidOperationException becomes the returned message; any other exception type
        // propagates to the caller.
        try { NavKimenoKeszletKezelo.EllenorizInvarianst(adatbazis); }
        catch (InvalidOperationException ex) { return ex.Message; }

        var mennyisegek = new Dictionary<int, decimal>();
        var nevek = new Dictionary<int, string>();
        foreach (DataRow sor in leltar!.Rows)
        {
            // Deleted rows are skipped because reading their current values throws.
            if (sor.RowState == DataRowState.Deleted)
                continue;

            if (sor.IsNull("azonosito"))
                return "A leltar táblában null termékazonosító található.";

            if (sor.IsNull("mennyi"))
                return "A leltar táblában hiányzik a készletmennyiség. Termékazonosító: " + sor["azonosito"] + ".";

            var termekId = Convert.ToInt32(sor["azonosito"]);
            var mennyiseg = Convert.ToDecimal(sor["mennyi"]);

            if (mennyisegek.ContainsKey(termekId))
                return "A leltar táblában többször szerepel a termékazonosító: " + termekId + ".";

            mennyisegek.Add(termekId, mennyiseg);
            // The nev column is optional; a missing column or a null value is stored as an empty
            // string, which later drops the name from the message.
            nevek.Add(termekId, leltar.Columns.Contains("nev") && !sor.IsNull("nev") ? Convert.ToString(sor["nev"]) : "");
        }

        var valtozasok = new Dictionary<int, decimal>();
        foreach (DataRow sor in tranzakciok!.Rows)
        {
            if (sor.RowState == DataRowState.Deleted)
                continue;

            if (sor.IsNull("termek_id"))
                return "A tranzakciok táblában null termékazonosító található.";

            if (sor.IsNull("keszletvaltozas"))
                return "A tranzakciok táblában hiányzik a készletváltozás.";

            var termekId = Convert.ToInt32(sor["termek_id"]);
            var valtozas = Convert.ToDecimal(sor["keszletvaltozas"]);

            if (!mennyisegek.ContainsKey(termekId))
                return "A tranzakció nem létező termékre hivatkozik. Termékazonosító: " + termekId + ".";

            // When a product has no entry yet, TryGetValue yields 0, so its first change starts
            // the sum from zero.
            valtozasok.TryGetValue(termekId, out var eddigiValtozas);
            valtozasok[termekId] = eddigiValtozas + valtozas;
        }

        // A product with no transactions is compared against 0. For example, mennyi 5 with no
        // transactions is a mismatch, while mennyi 10 with changes +12 and -2 matches. The
        // comparison is by value, so 10.0 equals 10.
        foreach (var mennyiseg in mennyisegek)
        {
            valtozasok.TryGetValue(mennyiseg.Key, out var tranzakcioMennyiseg);

            if (mennyiseg.Value != tranzakcioMennyiseg)
            {
                var nev = nevek[mennyiseg.Key];
                var nevResz = string.IsNullOrWhiteSpace(nev) ? "" : " (" + nev + ")";
                return "Készleteltérés a terméknél: " + mennyiseg.Key + nevResz +
                    ". Nyilvántartott mennyiség: " + mennyiseg.Value +
                    "; tranzakciók összege: " + tranzakcioMennyiseg + ".";
            }
        }
        if (!beszerzesiArCacheEllenorzese)
            return null;

        return BeszerzesiArCacheKezelo.KeresInvariansHibat(adatbazis);
    }

    /// <summary>
    /// Returns the first missing table or column in the order listed, or null when all six are
    /// present.
    /// </summary>
    private static string? KeresSzerkezetiHibat(DataTable? leltar, DataTable? tranzakciok)
    {
        if (leltar == null)
            return "Hiányzik a leltar tábla.";

        if (tranzakciok == null)
            return "Hiányzik a tranzakciok tábla.";

        if (!leltar.Columns.Contains("azonosito"))
            return "Hiányzik a leltar.azonosito oszlop.";

        if (!leltar.Columns.Contains("mennyi"))
            return "Hiányzik a leltar.mennyi oszlop.";

        if (!tranzakciok.Columns.Contains("termek_id"))
            return "Hiányzik a tranzakciok.termek_id oszlop.";

        if (!tranzakciok.Columns.Contains("keszletvaltozas"))
            return "Hiányzik a tranzakciok.keszletvaltozas oszlop.";

        return null;
    }
}
