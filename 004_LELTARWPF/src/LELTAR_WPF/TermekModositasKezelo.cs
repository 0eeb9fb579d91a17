/*
 * Prepares edit-form data for an existing product and saves single barcode edits.
 * KeszitKezdetiAdatokat checks that the row is a live leltar row with an id, then copies its
 * fields, article numbers and barcodes into UjTermekAdatok, marking barcodes editable and stock
 * handling not. TermekVonalkodok collects the barcodes from 'vonalkod' rows whose 'sorsz' equals
 * the product id. MentTermekVonalkodot reuses that draft to add a barcode through
 * VonalkodUtkozesTerv and removes the old one through TermekAzonositoSzerkesztesKezelo. Each step
 * is persisted by a full atomic product save.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Egyetlen szerkeszthető termék állapotából állítja össze a közös terméklapot.
/// A készletkezelés módosítása itt alapból ki van kapcsolva.
/// </summary>
internal static class TermekModositasKezelo
{
    internal static UjTermekAdatok KeszitKezdetiAdatokat(DataSet? adatbazis, DataRow termek)
    {
        if (adatbazis is null) throw new ArgumentNullException(nameof(adatbazis));
        // Deleted, detached, non-leltar or id-less rows are rejected before any field is read.
        if (termek is null || termek.RowState == DataRowState.Deleted || termek.RowState == DataRowState.Detached || termek.Table is null
            || !string.Equals(termek.Table.TableName, "leltar", StringComparison.Ordinal)
            || !termek.Table.Columns.Contains("azonosito") || termek.IsNull("azonosito"))
            throw new InvalidOperationException("Módosításhoz egy létező terméktörzsbeli sort kell kijelölni.");

        int termekId = Convert.ToInt32(termek["azonosito"]);
        return new UjTermekAdatok
        {
            Nev = Szoveg(termek, "nev"),
            Cikkszamok = TermekCikkszamKezelo.EredetiCikkszamok(adatbazis, termekId),
            BruttoEladasiAr = Decimalis(termek, "ar"),
            Afa = Szoveg(termek, "afa"),
            Fad = Logikai(termek, "fad"),
            NemKivanatos = Logikai(termek, "nem_kivanatos"),
            Aktiv = Logikai(termek, "aktiv"),
            Mertekegyseg = Szoveg(termek, "me"),
            Kategoria = Szoveg(termek, "kat_str"),
            Keszletkezelt = TermekKeszletkezelesKezelo.Keszletkezelt(termek),
            NettoBeszerzesiAr = Decimalis(termek, "netto"),
            Vonalkodok = TermekVonalkodok(adatbazis, termekId),
            VonalkodokModositando = true,
            KeszletkezelesModositando = false,
            CikkszamBeszallitoId = null
        };
    }

    /// <summary>A sorsz mezővel a termékhez kapcsolt vonalkódok, normalizált egyedi kódlistaként.</summary>
    internal static IReadOnlyList<string> TermekVonalkodok(DataSet adatbazis, int termekId)
    {
        // A missing table or missing 'kod' or 'sorsz' column gives an empty list instead of an
        // error.
        DataTable? vonalkod = adatbazis.Tables["vonalkod"];
        if (vonalkod is null || !vonalkod.Columns.Contains("kod") || !vonalkod.Columns.Contains("sorsz"))
            return Array.Empty<string>();

        // Codes are normalized, empty results are dropped, and duplicates are removed ignoring
        // case. For example, "abc" and "ABC" keep only the first one met.
        return vonalkod.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted && sor.RowState != DataRowState.Detached
                && !sor.IsNull("kod") && !sor.IsNull("sorsz") && Convert.ToInt32(sor["sorsz"]) == termekId)
            .Select(sor => VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"])!))
            .Where(kod => kod.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A termék egy külső vonalkódjának mentése az azonosítólistából: üres új értéknél törli az eredetit,
    /// eredeti nélkül hozzáadja az újat az ütközésellenőrzéssel (VonalkodUtkozesTerv), egyébként cseréli.
    /// </summary>
    internal static void MentTermekVonalkodot(DataSet adatbazis, int termekId, string? eredeti, string? uj)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        // A missing leltar table or a missing row both end in the same "no longer found" error.
        DataRow termek = adatbazis.Tables["leltar"]?.Rows.Find(termekId)
            ?? throw new InvalidOperationException("A termék már nem található.");
        // If old and new normalize to the same code ignoring case, nothing is saved.
        if (!string.IsNullOrWhiteSpace(eredeti) && !string.IsNullOrWhiteSpace(uj)
            && string.Equals(VonalkodKezelo.Normalizal(eredeti), VonalkodKezelo.Normalizal(uj), StringComparison.OrdinalIgnoreCase))
            return;

        // The new code is added and saved before the old one is removed, as two separate saves. If
        // adding throws, the old code stays in place.
        if (!string.IsNullOrWhiteSpace(uj))
        {
            UjTermekAdatok adatok = KeszitKezdetiAdatokat(adatbazis, termek);
            adatok.Vonalkod = uj;
            new VonalkodUtkozesTerv(adatbazis, adatok, termekId).Ment(() =>
                SqliteAdatbazisService.MentTeljesTermekModositastAtomikusan(adatbazis, false, false));
        }

        if (!string.IsNullOrWhiteSpace(eredeti))
            TermekAzonositoSzerkesztesKezelo.TorolVonalkodot(termek, eredeti,
                () => SqliteAdatbazisService.MentTeljesTermekModositastAtomikusan(adatbazis, false, false));
    }

    private static string Szoveg(DataRow sor, string oszlop)
    {
        // A null conversion result also becomes an empty string.
        return sor.Table!.Columns.Contains(oszlop) && !sor.IsNull(oszlop) ? Convert.ToString(sor[oszlop]) ?? "" : "";
    }

    private static decimal? Decimalis(DataRow sor, string oszlop)
    {
        return sor.Table!.Columns.Contains(oszlop) && !sor.IsNull(oszlop) ? Convert.ToDecimal(sor[oszlop]) : null;
    }

    private static bool Logikai(DataRow sor, string oszlop)
    {
        return sor.Table!.Columns.Contains(oszlop) && !sor.IsNull(oszlop) && Convert.ToBoolean(sor[oszlop]);
    }
}
