/*
 * Looks up, diagnoses and adds barcode-to-product links in a DataSet from two sources: rows of the
 * vonalkod table (kod, sorsz) and each leltar row's own code as given by
 * SajatVonalkodKezelo.SajatKod. Codes are trimmed by Normalizal and compared case-insensitively
 * throughout, and deleted and detached rows are skipped. KeresIsmetlodeseket reports codes met
 * more than once, KeresTermekIds and KeresTermekId resolve a code to products, and
 * KeresKapcsolatot returns the link row. Adding goes through a session from
 * LetrehozHozzaadasiMunkamenetet, which indexes both sources once and records conflicting codes,
 * after which Hozzarendel checks each code against that index.
 */
using System.Data;

namespace LELTAR.Shared;

/// <summary>Több termékhez rendelt vonalkód diagnosztikai csoportja.</summary>
public sealed class VonalkodIsmetlodes
{
    /// <summary>
    /// A null code becomes an empty string and a null id list an empty list; ElofordulasokSzama
    /// counts raw occurrences, so it can exceed the number of distinct ids.
    /// </summary>
    internal VonalkodIsmetlodes(string vonalkod, int elofordulasokSzama, IReadOnlyList<int?> termekIds)
    {
        Vonalkod = vonalkod ?? "";
        ElofordulasokSzama = elofordulasokSzama;
        TermekIds = termekIds ?? [];
    }

    public string Vonalkod { get; }
    public int ElofordulasokSzama { get; }
    public IReadOnlyList<int?> TermekIds { get; }
}

/// <summary>
/// Index of one DataSet built by LetrehozHozzaadasiMunkamenetet and passed to Hozzarendel: link
/// rows by code, own codes by product id, and codes already tied to several products. Hozzarendel
/// adds new rows to Kapcsolatok, so later calls in the same session see them; the other two sets
/// stay as built.
/// </summary>
public sealed class VonalkodHozzaadasiMunkamenet
{
    internal VonalkodHozzaadasiMunkamenet(
        DataSet adatbazis,
        DataTable tabla,
        Dictionary<string, DataRow> kapcsolatok,
        Dictionary<string, int> sajatKodok,
        HashSet<string> utkozoKodok)
    {
        Adatbazis = adatbazis;
        Tabla = tabla;
        Kapcsolatok = kapcsolatok;
        SajatKodok = sajatKodok;
        UtkozoKodok = utkozoKodok;
    }

    internal DataSet Adatbazis { get; }
    internal DataTable Tabla { get; }
    internal Dictionary<string, DataRow> Kapcsolatok { get; }
    internal Dictionary<string, int> SajatKodok { get; }
    internal HashSet<string> UtkozoKodok { get; }
}

/// <summary>
/// DataSet-alapú vonalkódkezelés. A GTIN vagy más idempotens kód nem glob-illesztendő mintaként,
/// hanem pontos, kisbetű-/nagybetű-független listatagként értelmeződik.
/// </summary>
public static class VonalkodKezelo
{
    public const string TablaNev = "vonalkod";
    public const string KodOszlop = "kod";
    public const string TermekIdOszlop = "sorsz";

    /// <summary>
    /// Only surrounding whitespace is removed and case is kept; null gives an empty string, which
    /// callers treat as no code.
    /// </summary>
    public static string Normalizal(string? vonalkod)
    {
        return (vonalkod ?? "").Trim();
    }

    /// <summary>
    /// A vonalkódtábla és a termékek saját vonalkódjai közötti ismétlődéseket keresi,
    /// kódok szerint kisbetű-/nagybetű-független rendezésben.
    /// </summary>
    public static IReadOnlyList<VonalkodIsmetlodes> KeresIsmetlodeseket(DataSet? adatbazis)
    {
        // Collects every (code, product) pair from both sources before grouping, so a code linked
        // once in the table and once as an own code counts as two occurrences.
        var kapcsolatok = new List<(string Vonalkod, int? TermekId)>();
        var kapcsolatTabla = adatbazis?.Tables[TablaNev];
        if (kapcsolatTabla is not null
            && kapcsolatTabla.Columns.Contains(KodOszlop)
            && kapcsolatTabla.Columns.Contains(TermekIdOszlop))
        {
            foreach (DataRow sor in kapcsolatTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted
                    || sor.RowState == DataRowState.Detached
                    || sor.IsNull(KodOszlop))
                {
                    continue;
                }

                string vonalkod = Normalizal(Convert.ToString(sor[KodOszlop]));
                if (vonalkod.Length == 0)
                {
                    continue;
                }

                int? termekId = null;
                if (!sor.IsNull(TermekIdOszlop))
                {
                    // A sorsz value that cannot be converted leaves the id null instead of
                    // failing, so the row still takes part in grouping.
                    try
                    {
                        termekId = Convert.ToInt32(sor[TermekIdOszlop]);
                    }
                    catch (Exception)
                    {
                        // Az ismétlődésdiagnosztika továbbra is listázza a hibás sorsz miatt azonos kódojú rekordokat.
                    }
                }

                kapcsolatok.Add((vonalkod, termekId));
            }
        }

        // A leltár saját vonalkódja is kapcsolatnak számít: ha ugyanaz a kód egy termék saját,
        // egy másik termék pedig a plusz vonalkódtáblából rendel hozzá, a kód ismétlődőként jelenik meg.
        DataTable? leltarTabla = adatbazis?.Tables["leltar"];
        if (leltarTabla is not null && leltarTabla.Columns.Contains("sajat_vonalkod"))
        {
            foreach (DataRow sor in leltarTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached)
                {
                    continue;
                }

                string sajatVonalkod = SajatVonalkodKezelo.SajatKod(sor);
                if (sajatVonalkod.Length == 0)
                {
                    continue;
                }

                // Own codes of rows without an azonosito column or value are still counted, with a
                // null product id.
                int? termekId = sor.Table.Columns.Contains("azonosito") && !sor.IsNull("azonosito")
                    ? Convert.ToInt32(sor["azonosito"])
                    : null;
                kapcsolatok.Add((sajatVonalkod, termekId));
            }
        }

        // Groups case-insensitively and keeps groups of two or more, ordered by code. Example: ABC
        // linked to product 5 in the table and abc as product 7's own code give one group keyed
        // ABC, the first pair's spelling, with count 2 and ids [5, 7]; ABC listed twice for
        // product 5 gives count 2 and ids [5].
        return kapcsolatok
            .GroupBy(kapcsolat => kapcsolat.Vonalkod, StringComparer.OrdinalIgnoreCase)
            .Where(csoport => csoport.Count() > 1)
            .OrderBy(csoport => csoport.Key, StringComparer.OrdinalIgnoreCase)
            .Select(csoport => new VonalkodIsmetlodes(
                csoport.Key,
                csoport.Count(),
                csoport.Select(kapcsolat => kapcsolat.TermekId).Distinct().ToList()))
            .ToList();
    }

    public static DataRow? KeresKapcsolatot(DataSet? adatbazis, string? vonalkod)
    {
        string keresett = Normalizal(vonalkod);
        if (keresett.Length == 0)
        {
            return null;
        }

        DataTable? tabla = adatbazis?.Tables[TablaNev];
        // When kod is the table's only primary-key column, Rows.Find gives a direct lookup; a miss
        // or a deleted or detached hit falls back to a scan that normalizes stored codes and
        // compares them case-insensitively, so a stored " ABC " still matches abc. A missing table
        // returns null.
        if (tabla?.PrimaryKey.Length == 1
            && string.Equals(tabla.PrimaryKey[0].ColumnName, KodOszlop, StringComparison.Ordinal))
        {
            DataRow? talalat = tabla.Rows.Find(keresett);
            if (talalat is not null && talalat.RowState != DataRowState.Deleted && talalat.RowState != DataRowState.Detached)
            {
                return talalat;
            }
        }

        // Fallback: lineáris, kisbetű-/nagybetű-független keresés a tábla sorai között.
        return tabla?.Rows.Cast<DataRow>().FirstOrDefault(sor =>
            sor.RowState != DataRowState.Deleted
            && sor.RowState != DataRowState.Detached
            && !sor.IsNull(KodOszlop)
            && string.Equals(Normalizal(Convert.ToString(sor[KodOszlop])), keresett, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A vonalkód összes lehetséges termékhozzárendelését megőrzi: a saját vonalkódokat és a vonalkódtábla kapcsolatait is.
    /// </summary>
    public static IReadOnlyList<int> KeresTermekIds(DataSet? adatbazis, string? vonalkod)
    {
        string keresett = Normalizal(vonalkod);
        if (keresett.Length == 0)
        {
            return [];
        }

        // A set keeps each product once even when it owns the code and is also linked to it in the
        // table.
        var termekIds = new HashSet<int>();

        // A columns.Contains ellenőrzés és a nem null kezelés DataSet nélküli ellenőrzési
        // helyzetekben is biztonságos: ilyenkor nincs keresési eredmény.
        DataTable? leltarTabla = adatbazis?.Tables["leltar"];
        if (leltarTabla is not null && leltarTabla.Columns.Contains("sajat_vonalkod"))
        {
            foreach (DataRow sor in leltarTabla.Rows)
            {
                if (sor.RowState != DataRowState.Deleted
                    && sor.RowState != DataRowState.Detached
                    && sor.Table.Columns.Contains("azonosito")
                    && !sor.IsNull("azonosito")
                    && string.Equals(SajatVonalkodKezelo.SajatKod(sor), keresett, StringComparison.OrdinalIgnoreCase))
                {
                    termekIds.Add(Convert.ToInt32(sor["azonosito"]));
                }
            }
        }

        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is not null
            && tabla.Columns.Contains(KodOszlop)
            && tabla.Columns.Contains(TermekIdOszlop))
        {
            foreach (DataRow sor in tabla.Rows)
            {
                // Link rows with a null sorsz are skipped here, unlike in KeresIsmetlodeseket.
                if (sor.RowState != DataRowState.Deleted && sor.RowState != DataRowState.Detached
                    && !sor.IsNull(KodOszlop) && !sor.IsNull(TermekIdOszlop)
                    && string.Equals(Normalizal(Convert.ToString(sor[KodOszlop])), keresett, StringComparison.OrdinalIgnoreCase))
                {
                    termekIds.Add(Convert.ToInt32(sor[TermekIdOszlop]));
                }
            }
        }

        // Sorted ascending: an own code of product 7 plus table links to 3 and 7 yield [3, 7].
        return termekIds.OrderBy(id => id).ToList();
    }

    /// <summary>Régi egyértelmű API: nincs találat null, ütközés hibát ad.</summary>
    public static int? KeresTermekId(DataSet? adatbazis, string? vonalkod)
    {
        var termekIds = KeresTermekIds(adatbazis, vonalkod);
        if (termekIds.Count == 0)
        {
            return null;
        }

        // Several owners throw instead of one being picked; ids [3, 7] appear as #3, #7 in the
        // message.
        if (termekIds.Count > 1)
        {
            throw new InvalidOperationException(
                $"A(z) „{Normalizal(vonalkod)}” vonalkód több termékhez tartozik (#{string.Join(", #", termekIds)}).");
        }

        return termekIds[0];
    }

    /// <summary>
    /// Meglévő azonos termékkapcsolat esetén nem módosít.
    /// DataSet nélkül vagy ütköző referenciaadat esetén InvalidOperationException-t dob; más
    /// termék már létező vonalkóda továbbra is hibát eredményez.
    /// </summary>
    public static DataRow? Hozzarendel(DataSet? adatbazis, string vonalkod, int termekId)
    {
        // Builds a fresh session on every call, rescanning both tables; for many codes, create one
        // session and call the other overload repeatedly.
        return Hozzarendel(LetrehozHozzaadasiMunkamenetet(adatbazis), vonalkod, termekId);
    }

    public static VonalkodHozzaadasiMunkamenet LetrehozHozzaadasiMunkamenetet(DataSet? adatbazis)
    {
        // A null DataSet or a missing vonalkod table throws here, which is what lets the non-null
        // assertion on adatbazis at the end hold.
        DataTable tabla = adatbazis?.Tables[TablaNev]
            ?? throw new InvalidOperationException("Hiányzik a vonalkódtábla: vonalkod.");
        var kapcsolatok = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
        var sajatKodok = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var utkozoKodok = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow sor in tabla.Rows)
        {
            if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached || sor.IsNull(KodOszlop))
            {
                continue;
            }

            string kod = Normalizal(Convert.ToString(sor[KodOszlop]));
            if (kod.Length == 0)
            {
                continue;
            }

            // Only the first row of each code is indexed. A later row with a different sorsz,
            // including null against a number, marks the code conflicting; a duplicate for the
            // same product is ignored.
            if (kapcsolatok.TryGetValue(kod, out var korabbi))
            {
                int? korabbiTermek = korabbi.IsNull(TermekIdOszlop) ? null : Convert.ToInt32(korabbi[TermekIdOszlop]);
                int? ujTermek = sor.IsNull(TermekIdOszlop) ? null : Convert.ToInt32(sor[TermekIdOszlop]);
                if (korabbiTermek != ujTermek)
                {
                    utkozoKodok.Add(kod);
                }

                continue;
            }

            kapcsolatok.Add(kod, sor);
        }

        DataTable? leltarTabla = adatbazis?.Tables["leltar"];
        if (leltarTabla is not null && leltarTabla.Columns.Contains("sajat_vonalkod"))
        {
            foreach (DataRow sor in leltarTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached
                    || !sor.Table.Columns.Contains("azonosito") || sor.IsNull("azonosito"))
                {
                    continue;
                }

                string kod = SajatVonalkodKezelo.SajatKod(sor);
                if (kod.Length == 0)
                {
                    continue;
                }

                int termekId = Convert.ToInt32(sor["azonosito"]);
                // An own code already claimed by another product is a conflict, and the first
                // owner stays recorded. Otherwise the code is recorded for this product and also
                // marked conflicting when a table link points elsewhere, e.g. own code X on
                // product 4 with a link X to 9.
                if (sajatKodok.TryGetValue(kod, out int korabbiTermekId) && korabbiTermekId != termekId)
                {
                    utkozoKodok.Add(kod);
                }
                else
                {
                    if (kapcsolatok.TryGetValue(kod, out DataRow? meglevoKapcsolat) && !meglevoKapcsolat.IsNull(TermekIdOszlop) && Convert.ToInt32(meglevoKapcsolat[TermekIdOszlop]) != termekId)
                    {
                        utkozoKodok.Add(kod);
                    }

                    sajatKodok[kod] = termekId;
                }
            }
        }

        return new VonalkodHozzaadasiMunkamenet(adatbazis!, tabla, kapcsolatok, sajatKodok, utkozoKodok);
    }

    public static DataRow? Hozzarendel(VonalkodHozzaadasiMunkamenet munkamenet, string vonalkod, int termekId)
    {
        if (munkamenet is null)
        {
            throw new ArgumentNullException(nameof(munkamenet));
        }

        // A blank code adds nothing and returns null.
        string kerestKod = Normalizal(vonalkod);
        if (kerestKod.Length == 0)
        {
            return null;
        }

        DataSet adatbazis = munkamenet.Adatbazis;
        DataTable tabla = munkamenet.Tabla;
        // Refuses a session whose vonalkod table was replaced or removed from the DataSet, since
        // its index would no longer match the table.
        if (!ReferenceEquals(adatbazis?.Tables[TablaNev], tabla))
        {
            throw new InvalidOperationException("A vonalkód-hozzáadási munkamenet adatbázisa megváltozott.");
        }

        // Conflicting codes are refused outright, even for one of the products they already point
        // to.
        if (munkamenet.UtkozoKodok.Contains(kerestKod))
        {
            throw new InvalidOperationException(
                $"A(z) „{kerestKod}” vonalkód már több termékhez tartozik az adatbázisban; új hozzárendeléshez nem használható.");
        }

        // The product must exist in leltar, found by that table's primary key; a missing leltar
        // table or product throws.
        DataRow? termekSor = adatbazis.Tables["leltar"]?.Rows.Find(termekId);
        if (termekSor is null || termekSor.RowState == DataRowState.Deleted)
        {
            throw new InvalidOperationException($"A vonalkódhoz tartozó termék nem található: #{termekId}.");
        }

        // If the code is already this product's own code, nothing is added and null is returned;
        // another product's own code throws.
        if (munkamenet.SajatKodok.TryGetValue(kerestKod, out int sajatTermekId))
        {
            return sajatTermekId == termekId
                ? null
                : throw new InvalidOperationException(
                    $"A(z) „{kerestKod}” vonalkód már a(z) #{sajatTermekId} termék saját vonalkódja; másik termékhez nem rendelhető.");
        }

        // An existing link to the same product is returned unchanged, so repeated calls are
        // idempotent; a link to another product throws, naming it with its trimmed nev when
        // available. Links deleted after the session was built are ignored and a new row is added.
        if (munkamenet.Kapcsolatok.TryGetValue(kerestKod, out DataRow? kapcsolat)
            && kapcsolat.RowState != DataRowState.Deleted && kapcsolat.RowState != DataRowState.Detached)
        {
            int korabbiTermekId = Convert.ToInt32(kapcsolat[TermekIdOszlop]);
            if (korabbiTermekId == termekId)
            {
                return kapcsolat;
            }

            DataRow? korabbiTermek = adatbazis.Tables["leltar"]?.Rows.Find(korabbiTermekId);
            string korabbiNev = korabbiTermek is null || korabbiTermek.IsNull("nev")
                ? ""
                : Convert.ToString(korabbiTermek["nev"])?.Trim() ?? "";
            throw new InvalidOperationException(
                $"A(z) „{kerestKod}” vonalkód már a(z) #{korabbiTermekId}"
                + (korabbiNev.Length == 0 ? "" : $" – {korabbiNev}")
                + " termékhez tartozik; másik termékhez nem rendelhető.");
        }

        // The code is stored trimmed, with its original casing.
        DataRow ujSor = tabla.NewRow();
        ujSor[KodOszlop] = kerestKod;
        ujSor[TermekIdOszlop] = termekId;
        tabla.Rows.Add(ujSor);
        // Recording the new row lets a later call in this session with the same code, in any
        // casing, return this row instead of adding a duplicate.
        munkamenet.Kapcsolatok[kerestKod] = ujSor;
        return ujSor;
    }
}
