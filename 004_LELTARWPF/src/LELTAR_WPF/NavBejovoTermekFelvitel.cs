/*
 * Finds which local products in the leltar table already own the article numbers and barcodes of a
 * NAV incoming invoice line, and builds the starting data for a new product made from such a line.
 * KodTalalatok collects raw (product id, code, kind) matches lazily. KodTulajdonosok, Kodutkozesek
 * and the message and throwing checks all build on it. KezdetiAdatok works on its own lookups and
 * keeps only codes that are still free.
 */
using System;
using System.Data;
using System.Linq;
using LELTAR.NAV;
using LELTAR.Shared;
using static LELTAR_WPF.ExcelBevetelezesImportKezelo;
using static LELTAR_WPF.NavBejovoCikkszamKotesKezelo;
using static LELTAR_WPF.NavBejovoVonalkodFelismero;

namespace LELTAR_WPF;

internal static class NavBejovoTermekFelvitel
{
    /// <summary>
    /// First line of every conflict message built by KodTulajdonosAkadaly.
    /// </summary>
    internal const string KodutkozesCim = "Foglalt termékkódok";

    /// <summary>
    /// Each owning product appears once, in ascending id order. Ids whose row Rows.Find no longer
    /// locates by primary key are dropped.
    /// </summary>
    internal static DataRow[] KodTulajdonosok(DataSet db, NavBejovoTetelSor bal, int forrasId)
        => KodTalalatok(db, bal, forrasId).Select(t => t.TermekId).Distinct().Order()
            .Select(id => db.Tables["leltar"]?.Rows.Find(id)).OfType<DataRow>().ToArray();

    // Jelöltek: a tétel cikkszámainak és vonalkódjainak helyi találatai a leltar-adatbázisban.
    private static System.Collections.Generic.IEnumerable<(int TermekId, string Kod, string Fajta)> KodTalalatok(DataSet db, NavBejovoTetelSor bal, int forrasId)
    {
        // Article numbers are matched together with the source id, so each match depends on that
        // source.
        foreach (var kod in bal.Cikkszamok)
        foreach (var tid in KeresParositashoz(db, kod, forrasId))
            yield return (tid, kod, "cikkszám");

        if (bal.Vonalkodok.Count > 0)
        {
            // The line's barcodes are compared without regard to case, and the yielded code is the
            // stored form.
            var kodok = bal.Vonalkodok.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var vonalkod in OlvasVonalkodokat(db).Where(t => kodok.Contains(t.Kod)))
                yield return (vonalkod.TermekId, vonalkod.Kod, "vonalkód");
        }
    }

    /// <summary>
    /// termekId names the product that may keep the codes; any other owner makes this throw.
    /// </summary>
    internal static void EllenorizKodTulajdonost(DataSet db, NavBejovoTetelSor bal, int forrasId, int? termekId)
    {
        var uzenet = KodTulajdonosAkadaly(db, bal, forrasId, termekId);
        if (uzenet is not null) throw new InvalidOperationException(uzenet);
    }

    internal static string? KodTulajdonosAkadaly(DataSet db, NavBejovoTetelSor bal, int forrasId, int? termekId = null, string? beolvasottVonalkod = null)
    {
        var akadalyok = Kodutkozesek(db, bal, forrasId, termekId, beolvasottVonalkod);
        // Two conflicts give three lines: the title, then one line per conflict, such as „ABC”
        // cikkszám → #12 · name.
        return akadalyok.Length == 0
            ? null
            : KodutkozesCim + Environment.NewLine
              + string.Join(Environment.NewLine, akadalyok.Select(t => $"„{t.Kod}” {t.Fajta} → {t.TermekFelirat}"));
    }

   internal sealed record Kodutkozes(string Kod, string Fajta, int TermekId, string TermekFelirat);

    internal static Kodutkozes[] Kodutkozesek(DataSet db, NavBejovoTetelSor bal, int forrasId, int? termekId = null,
        string? beolvasottVonalkod = null)
    {
        // A frissen beolvasott vonalkód helyi találatai is ütközésnek számítanak.
        var talalatok = KodTalalatok(db, bal, forrasId);
        // The scanned barcode counts as a conflict even when it is not among the line's own
        // barcodes.
        if (beolvasottVonalkod is not null)
            talalatok = talalatok.Concat(VonalkodKezelo.KeresTermekIds(db, beolvasottVonalkod)
                .Select(id => (id, beolvasottVonalkod, "vonalkód")));

        // The excluded product's own codes are not conflicts; with a null termekId no id compares
        // equal, so nothing is excluded. Distinct merges identical triples, such as a scanned code
        // that is also on the line. Products whose row is gone are skipped, and inactive ones get
        // the " (inaktív)" suffix.
        return talalatok
            .Where(t => t.TermekId != termekId)
            .Distinct()
            .OrderBy(t => t.TermekId)
            .ThenBy(t => t.Kod, StringComparer.Ordinal)
            .Select(t => new { t.Kod, t.Fajta, Sor = db.Tables["leltar"]?.Rows.Find(t.TermekId) })
            .Where(t => t.Sor is not null)
            .Select(t => new Kodutkozes(t.Kod, t.Fajta, t.Sor!.Field<int>("azonosito"),
                $"#{t.Sor.Field<int>("azonosito")} · {t.Sor.Field<string>("nev")}"
                + (t.Sor.Field<bool>("aktiv") ? "" : " (inaktív)")))
            .ToArray();
    }

    internal static UjTermekAdatok KezdetiAdatok(DataSet db, NavBejovoTetelSor bal, int forrasId, DataRow? minta = null)
    {
        // A sample row must still be live in this database's leltar table.
        if (minta is not null && (!ReferenceEquals(minta.Table, db.Tables["leltar"]) || minta.RowState is DataRowState.Detached or DataRowState.Deleted))
            throw new InvalidOperationException("A mintatermék már nem található.");

        var nev = NavBejovoTetelSor.NevetMegjelenit(bal.Tetel.Nev).Trim();
        var adat = minta is not null
            ? TermekMasolasKezelo.KeszitMasolatAdatokat(db, minta)
            : new UjTermekAdatok { Nev = nev, Mertekegyseg = HelyiMertekegyseg(bal.Tetel.Mertekegyseg) };
        // A copied product's name is combined with the invoice name instead of being replaced by
        // it.
        if (minta is not null) adat.Nev = AtveszExcelNevMereteket(adat.Nev, nev);
        adat.Keszletkezelt = true;
        adat.CikkszamBeszallitoId = forrasId;
        // Article numbers that already have a local match for this source are left out.
        adat.Cikkszamok = bal.Cikkszamok.Where(kod => Keres(db, kod, forrasId).Count == 0).ToArray();
        // Except also drops repeated codes and their case variants.
        adat.Vonalkodok = bal.Vonalkodok.Count == 0
            ? Array.Empty<string>()
            : bal.Vonalkodok.Except(IsmertVonalkodok(db), StringComparer.OrdinalIgnoreCase).ToArray();
        // ÁFA: a NAV kulcsából; fordított adózásnál csak a jelző.
        if (NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(bal.Tetel, out var afaKulcs))
        {
            adat.Afa = PenzugyiErtekKezelo.FormazMegjelenitesre(afaKulcs) + "%";
            // When neither branch applies, Afa and Fad keep their copied or default values.
            adat.Fad = false;
        }
        else if (NavBevetelezesTermekPotlasKezelo.ForditottAfa(bal.Tetel))
        {
            adat.Fad = true;
        }
        return adat;
    }

    // A NAV egységkódjából a helyi mértékegység; ismeretlen kódnál maga a kód.
    private static string? HelyiMertekegyseg(string egyseg) => egyseg switch
    {
        "PIECE" => "db",
        "PACK" => "csomag",
        "CARTON" => "karton",
        "KILOGRAM" => "kg",
        "TON" => "t",
        "KWH" => "kWh",
        "DAY" => "nap",
        "HOUR" => "óra",
        "MINUTE" => "perc",
        "MONTH" => "hó",
        "LITER" => "l",
        "KILOMETER" => "km",
        "CUBIC_METER" => "m³",
        "METER" => "m",
        "LINEAR_METER" => "fm",
        _ => egyseg
    };
}
