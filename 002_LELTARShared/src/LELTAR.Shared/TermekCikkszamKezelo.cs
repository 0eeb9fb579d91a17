/*
 * Keeps a product's multi-valued article numbers as rows of a DataSet table linked by product id,
 * next to the "leltar" product table. The read helpers skip deleted and detached rows, list the
 * newest id first and drop case-insensitive duplicates. New rows are added through a session
 * object built by LetrehozHozzaadasiMunkamenetet. The session indexes existing rows per product by
 * article number and supplier, and it holds the next free id, so repeated adds do not rescan the
 * table. EgyeztetEredetiCikkszamokat deletes the rows missing from a new list and adds the new
 * values through such a session. The add and reconcile methods do not refresh the "cikkszamok"
 * display column on "leltar"; FrissitMegjelenitesiOszlopokat does that.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR.Shared;

public static class TermekCikkszamKezelo
{
    public const string TablaNev = "termek_cikkszamok";
    public const string IdOszlop = "termek_cikkszam_id";
    public const string TermekIdOszlop = "termek_id";
    public const string EredetiOszlop = "eredeti_cikkszam";
    public const string BeszallitoIdOszlop = "beszallito_id";
    public const string MegjelenitesiOszlopNev = "cikkszamok";
    /// <summary>
    /// Key set to true in the display column's ExtendedProperties by BiztositMegjelenitesiOszlopot.
    /// </summary>
    public const string NemPerzisztaltOszlopJelolo = "LELTAR_NEM_PERZISZTALT_OSZLOP";

    /// <summary>
    /// Returns the product's live rows, highest id first. It returns an empty list when the DataSet
    /// or the table is missing. The table must have the termek_id column, or the IsNull call
    /// throws.
    /// </summary>
    public static IReadOnlyList<DataRow> CikkszamSorok(DataSet? adatbazis, int termekId)
    {
        var tabla = adatbazis?.Tables[TablaNev];
        if (tabla == null)
        {
            return Array.Empty<DataRow>();
        }

        return tabla.Rows
            .Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && !sor.IsNull(TermekIdOszlop)
                && Convert.ToInt32(sor[TermekIdOszlop]) == termekId)
            .OrderByDescending(sor => sor.IsNull(IdOszlop) ? int.MinValue : Convert.ToInt32(sor[IdOszlop]))
            .ToList();
    }

    /// <summary>
    /// Trims each value and drops blanks. Distinct keeps the first occurrence, so among case
    /// variants the value from the highest-id row wins: "ab " with id 5 and "AB" with id 2 give
    /// just "ab".
    /// </summary>
    public static IReadOnlyList<string> EredetiCikkszamok(DataSet? adatbazis, int termekId)
    {
        return CikkszamSorok(adatbazis, termekId)
            .Where(sor => !sor.IsNull(EredetiOszlop))
            .Select(sor => Convert.ToString(sor[EredetiOszlop])?.Trim() ?? "")
            .Where(ertek => ertek.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Collapses the per-row step stream to the distinct ids of the matching products.
    /// </summary>
    public static IReadOnlyCollection<int> KeresTermekAzonositokat(DataSet? adatbazis, string? cikkszamReszlet, bool csakElotag = false)
    {
        return BejarCikkszamKeresesiLepeseket(adatbazis, cikkszamReszlet, csakElotag)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Runs lazily and yields exactly one item per table row, null for a row that does not match,
    /// so a caller can follow progress row by row. A blank search string yields nothing instead of
    /// matching everything.
    /// </summary>
    public static IEnumerable<int?> BejarCikkszamKeresesiLepeseket(DataSet? adatbazis, string? cikkszamReszlet, bool csakElotag = false)
    {
        var keresett = (cikkszamReszlet ?? "").Trim();
        var tabla = adatbazis?.Tables[TablaNev];
        if (keresett.Length == 0 || tabla == null || !tabla.Columns.Contains(TermekIdOszlop))
        {
            yield break;
        }

        // A table without the original-number column yields nothing, not a stream of nulls.
        if (!tabla.Columns.Contains(EredetiOszlop))
        {
            yield break;
        }

        foreach (DataRow sor in tabla.Rows)
        {
            int? termekId = null;
            if (sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && !sor.IsNull(TermekIdOszlop)
                && !sor.IsNull(EredetiOszlop))
            {
                var eredeti = Convert.ToString(sor[EredetiOszlop])?.Trim() ?? "";
                // In prefix mode "12" matches "123A" but not "A123". In the default substring mode
                // it matches both. Both comparisons ignore case, and the stored value is trimmed
                // first.
                var kapcsolodik = csakElotag
                    ? eredeti.StartsWith(keresett, StringComparison.OrdinalIgnoreCase)
                    : eredeti.IndexOf(keresett, StringComparison.OrdinalIgnoreCase) >= 0;
                if (kapcsolodik)
                {
                    termekId = Convert.ToInt32(sor[TermekIdOszlop]);
                }
            }

            yield return termekId;
        }
    }

    /// <summary>
    /// Checks three sources in order and stops at the first hit: a non-blank article number, then a
    /// non-empty SajatVonalkodKezelo.SajatKod result for the product's "leltar" row, then a
    /// "vonalkod" row whose "sorsz" equals the product id and whose code is non-empty after
    /// VonalkodKezelo.Normalizal. A whitespace-only article number does not count.
    /// </summary>
    public static bool VanCikkszamaVagyVonalkodja(DataSet? adatbazis, int termekId)
    {
        if (CikkszamSorok(adatbazis, termekId).Any(sor => !sor.IsNull(EredetiOszlop) && !string.IsNullOrWhiteSpace(Convert.ToString(sor[EredetiOszlop]))))
        {
            return true;
        }

        // Finds the product row by a linear scan over "azonosito", not by primary key, and skips
        // tables without that column.
        var termekSor = adatbazis?.Tables["leltar"]?.Rows
            .Cast<DataRow>()
            .FirstOrDefault(sor => sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && sor.Table.Columns.Contains("azonosito")
                && !sor.IsNull("azonosito")
                && Convert.ToInt32(sor["azonosito"]) == termekId);
        if (termekSor != null
            && termekSor.RowState != DataRowState.Deleted
            && SajatVonalkodKezelo.SajatKod(termekSor).Length > 0)
        {
            return true;
        }

        var vonalkodTabla = adatbazis?.Tables["vonalkod"];
        return vonalkodTabla != null && vonalkodTabla.Rows
            .Cast<DataRow>()
            .Any(sor => sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && !sor.IsNull("sorsz")
                && Convert.ToInt32(sor["sorsz"]) == termekId
                && !sor.IsNull("kod")
                && VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"])).Length > 0);
    }

    /// <summary>
    /// Reads the session index instead of the table, so it also sees rows added earlier in the same
    /// session, whatever their supplier.
    /// </summary>
    public static IReadOnlyList<string> EredetiCikkszamok(TermekCikkszamHozzaadasiMunkamenet munkamenet, int termekId)
    {
        return EredetiCikkszamok(munkamenet, termekId, beszallitoSzerint: false, beszallitoId: null);
    }

    /// <summary>
    /// Egy termék adott beszállítóhoz rendelt cikkszámait adja vissza.
    /// Üres (globális) beszállító esetén csak a beszállítóhoz nem rendelt sorokat veszi figyelembe.
    /// </summary>
    public static IReadOnlyList<string> EredetiCikkszamok(TermekCikkszamHozzaadasiMunkamenet munkamenet, int termekId, int? beszallitoId)
    {
        return EredetiCikkszamok(munkamenet, termekId, beszallitoSzerint: true, beszallitoId);
    }

    /// <summary>
    /// The index holds at most one row per key and leaves out rows that had a blank article number
    /// when it was built. With beszallitoSzerint set, the int? comparison means a null supplier
    /// matches only rows that have no supplier.
    /// </summary>
    private static IReadOnlyList<string> EredetiCikkszamok(
        TermekCikkszamHozzaadasiMunkamenet munkamenet,
        int termekId,
        bool beszallitoSzerint,
        int? beszallitoId)
    {
        if (munkamenet == null)
        {
            throw new ArgumentNullException(nameof(munkamenet));
        }

        // A product with no indexed rows gives an empty list rather than an error.
        if (!munkamenet.SorokTermekenkent.TryGetValue(termekId, out var termekSorok))
        {
            return Array.Empty<string>();
        }

        return termekSorok.Values
            .Where(sor => sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && !sor.IsNull(EredetiOszlop)
                && (!beszallitoSzerint || BeszallitoId(sor) == beszallitoId))
            .OrderByDescending(sor => sor.IsNull(IdOszlop) ? int.MinValue : Convert.ToInt32(sor[IdOszlop]))
            .Select(sor => Convert.ToString(sor[EredetiOszlop])?.Trim() ?? "")
            .Where(ertek => ertek.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the same list as EredetiCikkszamok, since the display form of a number is its
    /// trimmed original.
    /// </summary>
    public static IReadOnlyList<string> MegjelenitettCikkszamok(DataSet? adatbazis, int termekId)
    {
        return EredetiCikkszamok(adatbazis, termekId);
    }

    /// <summary>
    /// Gives the trimmed original-number text of the row, or "" for a null row or a null value.
    /// </summary>
    public static string MegjelenitettCikkszam(DataSet? adatbazis, DataRow? cikkszamSor)
    {
        return MegjelenitettCikkszam(Szoveg(cikkszamSor, EredetiOszlop));
    }

    internal static string MegjelenitettCikkszam(string? eredeti)
    {
        return (eredeti ?? "").Trim();
    }

    public static string EredetiCikkszamListaSzoveg(DataSet? adatbazis, int termekId)
    {
        // Joins with "; ", which FeldarabolCikkszamListat splits back, so ["A", "b"] makes the
        // round trip as "A; b".
        return string.Join("; ", EredetiCikkszamok(adatbazis, termekId));
    }

    public static string MegjelenitettCikkszamListaSzoveg(DataSet? adatbazis, int termekId)
    {
        return string.Join("; ", MegjelenitettCikkszamok(adatbazis, termekId));
    }

    /// <summary>
    /// Splits on semicolons and line breaks, trims, drops blanks and removes duplicates ignoring
    /// case. For example, "A1;a1\r\nB2; " gives ["A1", "B2"].
    /// </summary>
    public static IReadOnlyList<string> FeldarabolCikkszamListat(string? cikkszamok)
    {
        return (cikkszamok ?? "")
            .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(ertek => ertek.Trim())
            .Where(ertek => ertek.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds a whole new session for each call, which scans the full table. For many adds, create
    /// one session and pass it to the session overload.
    /// </summary>
    public static DataRow? Hozzaad(DataSet? adatbazis, int termekId, string? eredetiCikkszam, int? beszallitoId = null)
    {
        return Hozzaad(LetrehozHozzaadasiMunkamenetet(adatbazis), termekId, eredetiCikkszam, beszallitoId);
    }

    /// <summary>
    /// Throws if the table is missing. The next id is taken from every non-detached row, including
    /// deleted ones read through their Original version, so a pending deletion does not free its
    /// id. With ids 1, 4 (deleted) and 2 the next id is 5; an empty table starts at 1.
    /// </summary>
    public static TermekCikkszamHozzaadasiMunkamenet LetrehozHozzaadasiMunkamenetet(DataSet? adatbazis)
    {
        var tabla = KovetelCikkszamTablat(adatbazis);
        var sorokTermekenkent = new Dictionary<int, Dictionary<TermekCikkszamKulcs, DataRow>>();
        var kovetkezoId = 1;

        foreach (DataRow sor in tabla.Rows)
        {
            if (sor.RowState != DataRowState.Detached)
            {
                // A Deleted row throws on Current-version access, so its id is read from the
                // Original version. HasVersion guards rows that have neither version.
                var valtozatOszlop = sor.RowState == DataRowState.Deleted
                    ? DataRowVersion.Original
                    : DataRowVersion.Current;
                if (sor.HasVersion(valtozatOszlop) && !sor.IsNull(tabla.Columns[IdOszlop], valtozatOszlop))
                {
                    kovetkezoId = Math.Max(kovetkezoId, Convert.ToInt32(sor[IdOszlop, valtozatOszlop]) + 1);
                }
            }

            if (sor.RowState == DataRowState.Deleted
                || sor.RowState == DataRowState.Detached
                || sor.IsNull(TermekIdOszlop))
            {
                continue;
            }

            var eredeti = Szoveg(sor, EredetiOszlop).Trim();
            if (eredeti.Length == 0)
            {
                continue;
            }

            var termekId = Convert.ToInt32(sor[TermekIdOszlop]);
            var termekCikkszamok = KeresVagyLetrehozTermekCikkszamIndexet(sorokTermekenkent, termekId);
            var kulcs = new TermekCikkszamKulcs(eredeti, BeszallitoId(sor));
            // When several rows share a key, only the first in table order is indexed.
            if (!termekCikkszamok.ContainsKey(kulcs))
            {
                termekCikkszamok.Add(kulcs, sor);
            }
        }

        // adatbazis is not null here, because KovetelCikkszamTablat has already thrown for a null
        // DataSet.
        return new TermekCikkszamHozzaadasiMunkamenet(adatbazis!, tabla, sorokTermekenkent, kovetkezoId);
    }

    public static DataRow? Hozzaad(
        TermekCikkszamHozzaadasiMunkamenet? munkamenet,
        int termekId,
        string? eredetiCikkszam,
        int? beszallitoId = null)
    {
        if (munkamenet == null)
        {
            throw new ArgumentNullException(nameof(munkamenet));
        }

        var adatbazis = munkamenet.Adatbazis;
        var tabla = munkamenet.Tabla;

        // The session stays valid only while the DataSet still holds the same table instance it
        // captured. A replaced table makes the call throw instead of writing into a stale table.
        if (!ReferenceEquals(adatbazis?.Tables[TablaNev], tabla))
        {
            throw new InvalidOperationException("A cikkszám-hozzáadási munkamenet adatbázisa megváltozott.");
        }

        // The product check runs before the blank check, so an unknown product throws even for a
        // blank article number. It looks the product up by primary key, so "leltar" needs one.
        KovetelTermeket(adatbazis, termekId);
        var eredeti = (eredetiCikkszam ?? "").Trim();
        if (eredeti.Length == 0)
        {
            return null;
        }

        var sorok = KeresVagyLetrehozTermekCikkszamIndexet(munkamenet.SorokTermekenkent, termekId);
        var kulcs = new TermekCikkszamKulcs(eredeti, beszallitoId);

        // An exact live key match returns the existing row and creates nothing.
        if (sorok.TryGetValue(kulcs, out var egyezo)
            && egyezo.RowState != DataRowState.Deleted
            && egyezo.RowState != DataRowState.Detached)
        {
            return egyezo;
        }

        // Drops a stale index entry, such as a row deleted after indexing, so the Add below cannot
        // fail on a duplicate key.
        sorok.Remove(kulcs);

        // Collects the product's live rows with the same text ignoring case, whatever supplier
        // they belong to.
        var azonosCikkszamok = sorok.Values
            .Where(sor => sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && string.Equals(Szoveg(sor, EredetiOszlop).Trim(), eredeti, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // With no supplier requested, an existing number under any supplier is reused instead of
        // adding an unassigned duplicate. For example, if "X" exists for supplier 7 as id 12,
        // adding "x" without a supplier returns row 12.
        if (!beszallitoId.HasValue && azonosCikkszamok.Count > 0)
        {
            return azonosCikkszamok.OrderByDescending(sor => Convert.ToInt32(sor[IdOszlop])).First();
        }

        var ures = azonosCikkszamok.FirstOrDefault(sor => !BeszallitoId(sor).HasValue);
        // With a supplier requested, an unassigned row with the same text is claimed instead of
        // adding a row. For example, "X" with id 3 and no supplier gets supplier 7 and is re-keyed
        // in the index.
        if (beszallitoId.HasValue && ures != null)
        {
            sorok.Remove(new TermekCikkszamKulcs(eredeti, null));
            ures[BeszallitoIdOszlop] = beszallitoId.Value;
            sorok[kulcs] = ures;
            return ures;
        }

        // The id comes from the session counter, which is advanced at once so the next add in the
        // same session gets the next id: a counter of 5 gives id 5 and leaves 6. The stored text
        // is the trimmed input.
        var sor = tabla.NewRow();
        var azonosito = munkamenet.KovetkezoId;
        munkamenet.KovetkezoId++;
        sor[IdOszlop] = azonosito;
        sor[TermekIdOszlop] = termekId;
        sor[EredetiOszlop] = eredeti;
        sor[BeszallitoIdOszlop] = beszallitoId.HasValue ? beszallitoId.Value : DBNull.Value;
        tabla.Rows.Add(sor);
        sorok.Add(kulcs, sor);
        return sor;
    }

    /// <summary>
    /// Makes the product's article numbers equal the given list, compared by trimmed text ignoring
    /// case and ignoring the supplier. A null or empty list deletes every row of the product. Only
    /// newly added values get ujCikkszamBeszallitoId.
    /// </summary>
    public static void EgyeztetEredetiCikkszamokat(
        DataSet? adatbazis,
        int termekId,
        IEnumerable<string?>? cikkszamok,
        int? ujCikkszamBeszallitoId = null)
    {
        var tabla = KovetelCikkszamTablat(adatbazis);
        KovetelTermeket(adatbazis, termekId);

        var ujErtekek = (cikkszamok ?? Enumerable.Empty<string?>())
            .Select(ertek => (ertek ?? "").Trim())
            .Where(ertek => ertek.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The snapshot is taken before any deletion, so the loop at 344 can still see which values
        // remain.
        var sorok = CikkszamSorok(adatbazis, termekId).ToList();

        foreach (var sor in sorok.Where(sor => !ujErtekek.Any(ertek => AzonosSzoveg(Szoveg(sor, EredetiOszlop), ertek))).ToList())
        {
            sor.Delete();
        }

        // The session is built after the deletions, so its index leaves out the deleted rows while
        // its id counter still accounts for them.
        var munkamenet = LetrehozHozzaadasiMunkamenetet(adatbazis!);
        foreach (var cikkszam in ujErtekek)
        {
            if (!sorok.Any(sor => sor.RowState != DataRowState.Deleted
                && AzonosSzoveg(Szoveg(sor, EredetiOszlop), cikkszam)))
            {
                Hozzaad(munkamenet, termekId, cikkszam, ujCikkszamBeszallitoId);
            }
        }
    }

    /// <summary>
    /// Snapshots each live row of the product through DataRowAllapotKezelo.Rogzit, in the
    /// CikkszamSorok order.
    /// </summary>
    public static TermekCikkszamAllapot RogzitAllapotot(DataSet adatbazis, int termekId)
    {
        return new TermekCikkszamAllapot(
            termekId,
            CikkszamSorok(adatbazis, termekId)
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList());
    }

    /// <summary>
    /// A null state does nothing. First every live row of the product that is not in the snapshot
    /// is removed through EltavolitMuveletSor, then each snapshot is restored.
    /// </summary>
    public static void VisszaallitAllapotot(DataSet adatbazis, TermekCikkszamAllapot? allapot)
    {
        if (allapot == null)
        {
            return;
        }

        var eredetiSorok = new HashSet<DataRow>(allapot.Sorok.Select(pillanatkep => pillanatkep.Sor));
        foreach (var sor in CikkszamSorok(adatbazis, allapot.TermekId)
            .Where(sor => !eredetiSorok.Contains(sor))
            .ToList())
        {
            DataRowAllapotKezelo.EltavolitMuveletSor(sor);
        }

        foreach (var pillanatkep in allapot.Sorok)
        {
            DataRowAllapotKezelo.Visszaallit(pillanatkep);
        }
    }

    /// <summary>
    /// Adds the string column when it is missing and marks it with NemPerzisztaltOszlopJelolo on
    /// every call. It then fills the column for each live product with a non-null "azonosito".
    /// Without a "leltar" table it does nothing.
    /// </summary>
    public static void BiztositMegjelenitesiOszlopot(DataSet? adatbazis)
    {
        var termekTabla = adatbazis?.Tables["leltar"];
        if (termekTabla == null)
        {
            return;
        }

        var oszlop = termekTabla.Columns.Contains(MegjelenitesiOszlopNev)
            ? termekTabla.Columns[MegjelenitesiOszlopNev]!
            : termekTabla.Columns.Add(MegjelenitesiOszlopNev, typeof(string));
        oszlop.ExtendedProperties[NemPerzisztaltOszlopJelolo] = true;
        FrissitMegjelenitesiOszlopokat(adatbazis, termekTabla.Rows.Cast<DataRow>()
            .Where(termek => termek.RowState != DataRowState.Deleted
                && termek.RowState != DataRowState.Detached
                && !termek.IsNull("azonosito"))
            .Select(termek => Convert.ToInt32(termek["azonosito"])));
    }

    public static void FrissitMegjelenitesiOszlopot(DataSet? adatbazis, int termekId)
    {
        FrissitMegjelenitesiOszlopokat(adatbazis, new[] { termekId });
    }

    /// <summary>
    /// Makes one pass over the article-number table to group the live rows of the requested
    /// products, then writes each product's joined text. It returns early if the display column is
    /// missing or no ids are given.
    /// </summary>
    public static void FrissitMegjelenitesiOszlopokat(DataSet? adatbazis, IEnumerable<int> termekIds)
    {
        var termekTabla = adatbazis?.Tables["leltar"];
        if (termekTabla == null || !termekTabla.Columns.Contains(MegjelenitesiOszlopNev))
        {
            return;
        }

        var termekIdHalmaz = new HashSet<int>(termekIds ?? Enumerable.Empty<int>());
        if (termekIdHalmaz.Count == 0)
        {
            return;
        }

        var sorokTermekenkent = new Dictionary<int, List<DataRow>>();
        var cikkszamTabla = adatbazis!.Tables[TablaNev];
        if (cikkszamTabla != null)
        {
            foreach (DataRow sor in cikkszamTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted
                    || sor.RowState == DataRowState.Detached
                    || sor.IsNull(TermekIdOszlop))
                {
                    continue;
                }

                var termekId = Convert.ToInt32(sor[TermekIdOszlop]);
                if (!termekIdHalmaz.Contains(termekId))
                {
                    continue;
                }

                if (!sorokTermekenkent.TryGetValue(termekId, out var sorok))
                {
                    sorok = new List<DataRow>();
                    sorokTermekenkent.Add(termekId, sorok);
                }

                sorok.Add(sor);
            }
        }

        foreach (var termekId in termekIdHalmaz)
        {
            // Rows.Find needs a primary key on "leltar". Unknown and deleted products are skipped.
            DataRow? termekSor = termekTabla.Rows.Find(termekId);
            if (termekSor == null || termekSor.RowState == DataRowState.Deleted)
            {
                continue;
            }

            string uj;
            if (sorokTermekenkent.TryGetValue(termekId, out var sorok))
            {
                // Same newest-first order and case-insensitive duplicate removal as
                // EredetiCikkszamok. For example, rows 9:"b" and 4:"A" give "b; A".
                uj = string.Join("; ", sorok
                    .OrderByDescending(sor => sor.IsNull(IdOszlop) ? int.MinValue : Convert.ToInt32(sor[IdOszlop]))
                    .Select(sor => MegjelenitettCikkszam(adatbazis, sor))
                    .Where(ertek => ertek.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            }
            else
            {
                uj = "";
            }

            var regi = !termekSor.IsNull(MegjelenitesiOszlopNev)
                ? Convert.ToString(termekSor[MegjelenitesiOszlopNev]) ?? ""
                : "";
            // Writes only on a change, so unchanged product rows are not marked Modified. The
            // Ordinal comparison still writes a change that differs only in case.
            if (!string.Equals(regi, uj, StringComparison.Ordinal))
            {
                termekSor[MegjelenitesiOszlopNev] = uj;
            }
        }
    }

    /// <summary>
    /// Maps supplier id to trimmed name. Rows with a blank name are skipped, and for a repeated id
    /// the first row wins. A missing table or column gives an empty map.
    /// </summary>
    private static IReadOnlyDictionary<int, string> KeszitBeszallitoNevIndexet(DataSet? adatbazis)
    {
        var beszallitoNevek = new Dictionary<int, string>();
        var beszallitokTabla = adatbazis?.Tables["beszallitok"];
        if (beszallitokTabla == null
            || !beszallitokTabla.Columns.Contains(BeszallitoIdOszlop)
            || !beszallitokTabla.Columns.Contains("beszallito_nev"))
        {
            return beszallitoNevek;
        }

        foreach (DataRow sor in beszallitokTabla.Rows)
        {
            if (sor.RowState == DataRowState.Deleted
                || sor.RowState == DataRowState.Detached
                || sor.IsNull(BeszallitoIdOszlop)
                || sor.IsNull("beszallito_nev"))
            {
                continue;
            }

            var beszallitoId = Convert.ToInt32(sor[BeszallitoIdOszlop]);
            var beszallitoNev = Convert.ToString(sor["beszallito_nev"])?.Trim() ?? "";
            if (beszallitoNev.Length > 0 && !beszallitoNevek.ContainsKey(beszallitoId))
            {
                beszallitoNevek.Add(beszallitoId, beszallitoNev);
            }
        }

        return beszallitoNevek;
    }

    /// <summary>
    /// Ensures a product–supplier link row exists in "beforr", which links by supplier name, not by
    /// id. A null supplier returns null without any checks. It throws for an unknown supplier or a
    /// missing table or columns.
    /// </summary>
    public static DataRow? BiztositTermekBeszallitoKapcsolatot(DataSet? adatbazis, int termekId, int? beszallitoId)
    {
        if (beszallitoId is not int beszallito)
        {
            return null;
        }

        KovetelTermeket(adatbazis, termekId);
        if (!KeszitBeszallitoNevIndexet(adatbazis).TryGetValue(beszallito, out var beszallitoNev)
            || string.IsNullOrWhiteSpace(beszallitoNev))
        {
            throw new InvalidOperationException("A kiválasztott beszállító nem található: #" + beszallito + ".");
        }

        var beforrTabla = adatbazis?.Tables["beforr"];
        if (beforrTabla == null || !beforrTabla.Columns.Contains("sorsz") || !beforrTabla.Columns.Contains("beforr"))
        {
            throw new InvalidOperationException("Hiányzik a termék–beszállító kapcsolatok táblája.");
        }

        // An existing link matches on product id and on the trimmed name, ignoring case under the
        // current culture.
        var meglevo = beforrTabla.Rows
            .Cast<DataRow>()
            .FirstOrDefault(sor => sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && !sor.IsNull("sorsz")
                && !sor.IsNull("beforr")
                && Convert.ToInt32(sor["sorsz"]) == termekId
                && string.Equals(Convert.ToString(sor["beforr"])?.Trim(), beszallitoNev.Trim(), StringComparison.CurrentCultureIgnoreCase));
        if (meglevo != null)
        {
            return meglevo;
        }

        var ujSor = beforrTabla.NewRow();
        ujSor["sorsz"] = termekId;
        ujSor["beforr"] = beszallitoNev.Trim();
        beforrTabla.Rows.Add(ujSor);
        return ujSor;
    }

    private static DataTable KovetelCikkszamTablat(DataSet? adatbazis)
    {
        return adatbazis?.Tables[TablaNev]
            ?? throw new InvalidOperationException("Hiányzik a többértékű termékcikkszám-tábla: " + TablaNev + ".");
    }

    /// <summary>
    /// Returns the product's index and creates and registers an empty one on first use, so later
    /// adds go into the shared dictionary.
    /// </summary>
    private static Dictionary<TermekCikkszamKulcs, DataRow> KeresVagyLetrehozTermekCikkszamIndexet(
        IDictionary<int, Dictionary<TermekCikkszamKulcs, DataRow>> sorokTermekenkent,
        int termekId)
    {
        if (!sorokTermekenkent.TryGetValue(termekId, out var sorok))
        {
            sorok = new Dictionary<TermekCikkszamKulcs, DataRow>();
            sorokTermekenkent.Add(termekId, sorok);
        }

        return sorok;
    }

    private static void KovetelTermeket(DataSet? adatbazis, int termekId)
    {
        var termek = adatbazis?.Tables["leltar"]?.Rows.Find(termekId);
        if (termek == null || termek.RowState == DataRowState.Deleted)
        {
            throw new InvalidOperationException("A cikkszámhoz tartozó termék nem található: #" + termekId + ".");
        }
    }

    private static bool AzonosSzoveg(string? bal, string? jobb)
    {
        return string.Equals((bal ?? "").Trim(), (jobb ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the table has no supplier column, so all rows of such a table count as
    /// unassigned.
    /// </summary>
    private static int? BeszallitoId(DataRow? sor)
    {
        if (sor == null || sor.Table == null || !sor.Table.Columns.Contains(BeszallitoIdOszlop) || sor.IsNull(BeszallitoIdOszlop))
        {
            return null;
        }

        return Convert.ToInt32(sor[BeszallitoIdOszlop]);
    }

    /// <summary>
    /// Returns "" for a null row or a null value, never null.
    /// </summary>
    private static string Szoveg(DataRow? sor, string oszlopNev)
    {
        return sor != null && !sor.IsNull(oszlopNev) ? Convert.ToString(sor[oszlopNev]) ?? "" : "";
    }
}
