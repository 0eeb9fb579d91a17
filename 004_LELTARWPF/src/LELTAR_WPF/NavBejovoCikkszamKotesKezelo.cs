/*
 * Manages links in termek_cikkszamok between a product and the supplier codes that appear on
 * incoming NAV lines, and also handles barcode links. The lookups return live product IDs or rows:
 * exact matches per supplier, suggestions ranked by shared prefix, and the code at the start of an
 * item name. The saving methods change the in-memory DataSet and call the caller's save delegate.
 * They refuse to start while the affected tables already hold other unsaved changes, and they roll
 * back their own edits when something fails.
 */
using LELTAR.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static LELTAR.Shared.BevetelezesNavForras;

namespace LELTAR_WPF;

/// <summary>
/// A bejövő NAV-sorokhoz kötött saját cikkszámok keresése, mentése és bontása.
/// </summary>
internal static class NavBejovoCikkszamKotesKezelo
{
    /// <summary>
    /// Exact lookup that returns the live product IDs whose stored code equals cikkszam, trimmed
    /// and case-insensitive, for this supplier only.
    /// </summary>
    internal static IReadOnlyList<int> Keres(
        DataSet adatbazis, string cikkszam, int beszallitoId)
        => KeresKodot(adatbazis, cikkszam, beszallitoId, false);

    /// <summary>
    /// Works like Keres, but codes stored without a supplier also match; this is the form used when
    /// pairing.
    /// </summary>
    internal static IReadOnlyList<int> KeresParositashoz(
        DataSet adatbazis, string cikkszam, int beszallitoId)
        => KeresKodot(adatbazis, cikkszam, beszallitoId, true);

    /// <summary>
    /// Suggests up to 8 distinct live, active products of this supplier whose codes share a
    /// searched code's letter prefix. For a normalized search code AB123 the prefix is AB, two
    /// letters followed by a digit, while A12 and ABC are dropped. A stored AB129 qualifies with
    /// common prefix 4 and length difference 0, so it ranks ahead of AB7, whose common prefix is 2.
    /// </summary>
    internal static DataRow[] HasonloCikkszamTalalatok(
        DataSet adatbazis, IReadOnlyList<string> cikkszamok, int beszallitoId)
    {
        var kotHaszn = adatbazis.Tables[ "termek_cikkszamok"];
        var termekek = adatbazis.Tables[ "leltar"];
        if (kotHaszn is null || termekek is null)
            return Array.Empty<DataRow>();

        // Csak a legalább kétbetűs, számjeggyel folytatódó kódok vesznek részt
        // a keresésben; a partnerhez rendelt aktív termékek kódjai közül az
        // azonos betűelőtagúak kerülnek javaslatként.
        var keresettKodok = cikkszamok.Select(ExcelBevetelezesImportKezelo.NormalizalAzonosito)
            .Distinct(StringComparer.Ordinal)
            .Select(kod => (Kod: kod,
                ElsoSzamIndex: kod.TakeWhile(char.IsAsciiLetter).Count()))
            .Where(k => k.ElsoSzamIndex >= 2 &&
                k.ElsoSzamIndex < k.Kod.Length &&
                char.IsAsciiDigit(k.Kod[k.ElsoSzamIndex]))
            .ToArray();
        if (keresettKodok.Length == 0)
            return Array.Empty<DataRow>();

        // A hosszabb közös előtag és a kisebb hosszeltérés kerül előrébb.
        return kotHaszn.Rows.Cast<DataRow>()
            .Where(r => Elo(r) && !r.IsNull("beszallito_id") &&
                r.Field<int?>("beszallito_id") == beszallitoId)
            .Select(r => (Sor: termekek.Rows.Find(r.Field<int>("termek_id")),
                Kod: ExcelBevetelezesImportKezelo.NormalizalAzonosito(r.Field<string>("eredeti_cikkszam"))))
            .Where(r => r.Sor is not null && Elo(r.Sor) &&
                r.Sor.Field<bool>("aktiv"))
            .SelectMany(r => keresettKodok.Where(
                    k => r.Kod.Length > k.ElsoSzamIndex &&
                        char.IsAsciiDigit(r.Kod[k.ElsoSzamIndex]) &&
                        r.Kod.AsSpan(0, k.ElsoSzamIndex)
                            .SequenceEqual(k.Kod.AsSpan(0,
                                k.ElsoSzamIndex)))
                .Select(k => (r.Sor, r.Kod,
                    KozosElotag: KozosElotagHossz(k.Kod, r.Kod),
                    Elteres: Math.Abs(k.Kod.Length - r.Kod.Length))))
            .OrderByDescending(r => r.KozosElotag)
            .ThenBy(r => r.Elteres)
            .ThenBy(r => r.Kod, StringComparer.Ordinal)
            .ThenBy(r => r.Sor!.Field<int>("azonosito"))
            .Select(r => r.Sor!)
            .Distinct()
            .Take(8)
            .ToArray();
    }

    /// <summary>
    /// Counts the leading characters that are equal by ordinal comparison: AB123 and AB129 give 4,
    /// and an empty string gives 0.
    /// </summary>
    private static int KozosElotagHossz(string elso, string masodik)
    {
        int index = 0;
        while (index < elso.Length && index < masodik.Length &&
            elso[index] == masodik[index])
            index++;
        return index;
    }

    /// <summary>
    /// Returns the longest stored code that the displayed item name begins with as a whole token,
    /// compared case-insensitively and followed by the end of the name, whitespace or ':', and that
    /// still finds a product for this supplier or one without a supplier. For the name "AB12: x", a
    /// stored AB12 matches but AB1 does not, because the next character is 2.
    /// </summary>
    internal static string? MegnevezesElejiCikkszam(
        DataSet adatbazis, string? megnevezes, int beszallitoId)
    {
        var kotHaszn = adatbazis?.Tables["termek_cikkszamok"];
        string nev = NavBejovoTetelSor
            .NevetMegjelenit(megnevezes).TrimStart();
        if (kotHaszn is null || nev.Length == 0)
            return null;
        // A leghosszabb egyező kezdőkód a pontosabb betöltési javaslat.
        return kotHaszn.Rows.Cast<DataRow>()
            .Where(r => Elo(r))
            .Select(r => r.Field<string>("eredeti_cikkszam")?.Trim())
            .Where(k => NavBejovoTetelSor.AzonositoKod(k) &&
                nev.StartsWith(k!, StringComparison.OrdinalIgnoreCase) &&
                (nev.Length == k!.Length || char.IsWhiteSpace(nev[k.Length]) ||
                    nev[k.Length] == ':'))
            .Distinct(StringComparer.OrdinalIgnoreCase)!
            .OrderByDescending(k => k!.Length)
            .FirstOrDefault(k => KeresParositashoz(
                adatbazis!, k!, beszallitoId).Count > 0);
    }

    /// <summary>
    /// Shared by both lookups, with forrasNelkuliekkel deciding whether rows without a supplier
    /// count; a blank code or a missing table gives an empty result.
    /// </summary>
    private static IReadOnlyList<int> KeresKodot(
        DataSet adatbazis, string cikkszam, int beszallitoId,
        bool forrasNelkuliekkel)
    {
        var tabla = adatbazis?.Tables["termek_cikkszamok"];
        if (tabla is null || string.IsNullOrWhiteSpace(cikkszam))
            return Array.Empty<int>();
        return tabla.Rows.Cast<DataRow>()
            .Where(r => Elo(r) &&
                (r.IsNull("beszallito_id")
                    ? forrasNelkuliekkel
                    : Convert.ToInt32(r["beszallito_id"]) == beszallitoId) &&
                string.Equals(
                    Convert.ToString(r["eredeti_cikkszam"])?.Trim(),
                    cikkszam.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(r => Convert.ToInt32(r["termek_id"]))
            // Csak a még élő termékekhez tartozó találatok maradnak.
            .Where(id => adatbazis!.Tables["leltar"]?.Rows.Find(id) is { } sor &&
                         Elo(sor))
            .Distinct().ToArray();
    }

    /// <summary>
    /// A hozzáadott vonalkódokat és cikkszám-kötéseket bontja: a korábban
    /// forrás nélküli kötés forrása törlődik, a többi kötés törlődik.
    /// </summary>
    internal static void BontHozzaadottKodokat(
        DataSet adatbazis, int termekId, KodKotes kotes)
    {
        // A barcode link is deleted only while it still points to this product through sorsz; a
        // null list counts as empty.
        foreach (string vonalkod in
                 kotes.Vonalkodok ?? Array.Empty<string>())
        {
            if (VonalkodKezelo.KeresKapcsolatot(adatbazis, vonalkod)
                    is { } kapcsolat &&
                kapcsolat.Field<int>("sorsz") == termekId)
                kapcsolat.Delete();
        }

        foreach (var kodkotes in
                 kotes.Cikkszamok ?? Array.Empty<CikkszamKotes>())
        {
            var sor = adatbazis.Tables["termek_cikkszamok"].Rows
                .Find(kodkotes.Id);
            // A binding is touched only if its ID, product, source and exact code still match what
            // was recorded; a binding changed since then is skipped.
            if (sor is null || !Elo(sor) ||
                sor.Field<int>("termek_id") != termekId ||
                sor.Field<int?>("beszallito_id") != kodkotes.ForrasId ||
                sor.Field<string>("eredeti_cikkszam") != kodkotes.Kod)
                continue;
            // A binding that had no source before keeps existing and only loses its source, while
            // one created for this source is deleted.
            if (kodkotes.KorabbanForrasNelkul)
                sor["beszallito_id"] = System.DBNull.Value;
            else
                sor.Delete();
        }
    }

    /// <summary>
    /// Bejövő-napló kötésének tranzakcionális mentése. Hiba esetén a memória
    /// visszaáll a mentéskor érvényes változásig.
    /// </summary>
    internal static void MentBontottKodokkal(
        DataSet adatbazis,
        IReadOnlyList<LELTAR.Shared.BevetelezesNavForras> forrasok,
        Action mentes)
    {
        // With no sources there is nothing to unbind, so the save runs without the pending-change
        // check.
        if (forrasok.Count == 0)
        {
            mentes();
            return;
        }

        var kotesTabla = adatbazis.Tables["termek_cikkszamok"];
        var vonalkodTabla = adatbazis.Tables["vonalkod"];
        // Both tables must be clean, because the catch below uses RejectChanges, which would also
        // throw away unrelated unsaved edits.
        if (kotesTabla.GetChanges() is not null ||
            vonalkodTabla.GetChanges() is not null)
            throw new InvalidOperationException(
                "A sorkötés bontása előtt zárd le a függő termékkód-módosítást.");

        try
        {
            foreach (var forras in forrasok)
                BontHozzaadottKodokat(
                    adatbazis, forras.TermekId, forras.HozzaadottKodok);
            mentes();
        }
        catch
        {
            // Since both tables were clean on entry, rejecting returns them to that state, whether
            // the unbinding or the save failed.
            kotesTabla.RejectChanges();
            vonalkodTabla.RejectChanges();
            throw;
        }

        // Display columns are refreshed once per distinct product, and only after the save
        // succeeded.
        foreach (int termekId in forrasok.Select(f => f.TermekId).Distinct())
            LELTAR.Shared.TermekCikkszamKezelo.FrissitMegjelenitesiOszlopot(
                adatbazis, termekId);
    }

    /// <summary>
    /// Partnerhez kötött cikkszám mentése; a más termékhez tartozó azonos
    /// kódot áthelyezi.
    /// </summary>
    internal static void KotEsMent(
        DataSet adatbazis, int termekId, string cikkszam, int beszallitoId,
        Action mentes)
        => MentKotest(adatbazis, termekId, cikkszam, beszallitoId, mentes, true);

    /// <summary>
    /// Partnerhez kötött cikkszám mentése áthelyezés nélkül; ha a kód másik
    /// termékhez tartozik, hibát jelez.
    /// </summary>
    internal static void HozzafuzEsMent(
        DataSet adatbazis, int termekId, string cikkszam, int beszallitoId,
        Action mentes)
        => MentKotest(adatbazis, termekId, cikkszam, beszallitoId, mentes, false);

    private static void MentKotest(
        DataSet adatbazis, int termekId, string cikkszam, int beszallitoId,
        Action mentes, bool athelyezesMegengedett)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        ArgumentNullException.ThrowIfNull(mentes);
        // A null code is treated as empty, and empty codes or codes containing ';', CR or LF are
        // rejected.
        string kod = (cikkszam ?? "").Trim();
        var kotHaszn = adatbazis.Tables["termek_cikkszamok"];
        var forrasok = adatbazis.Tables["beforr"];
        // The product must be live in leltar, and the supplier must exist as a live row in
        // beszallitok.
        if (kod.Length == 0 || kod.IndexOfAny(new[] { ';', '\r', '\n' }) >= 0 ||
            kotHaszn is null || forrasok is null ||
            !(adatbazis.Tables["leltar"]?.Rows.Find(termekId) is { } termek &&
              Elo(termek)) ||
            !(adatbazis.Tables["beszallitok"] is { } beszallitok &&
              beszallitok.Rows.Cast<DataRow>().Any(
                  r => Elo(r) && !r.IsNull("beszallito_id") &&
                      Convert.ToInt32(r["beszallito_id"]) == beszallitoId)))
            throw new InvalidOperationException(
                "Érvényes termék, beszerzési forrás és saját termékkód szükséges.");
        // A tényleges törlés és helyre hozatal csak tisztán mentett memóriaállapotnál
        // biztonságos; egyébként a korábbi próbaidejű változás véglegesítődhetne.
        if (kotHaszn.GetChanges() is not null || forrasok.GetChanges() is not null)
            throw new InvalidOperationException(
                "A cikkszámok vagy beszerzési források között más mentetlen módosítás van. Előbb mentse azt.");

        // These are rows of other products that carry the same code for this supplier or without a
        // supplier; when moving is not allowed, any such row fails here before anything changes.
        var athelyezendo = TevesCikkszamSorok(
            adatbazis, termekId, kod, beszallitoId);
        if (!athelyezesMegengedett && athelyezendo.Length > 0)
            throw new InvalidOperationException(
                $"A(z) „{kod}” cikkszám már másik termékhez tartozik.");
        // The affected products are the ones losing the code plus the target: a code on products 7
        // and 9 moved to 5 gives 7, 9, 5.
        int[] erintettTermekek = athelyezendo.Select(
                r => r.Field<int>("termek_id")).Append(termekId)
            .Distinct().ToArray();
        // Snapshots are taken before any deletion, so the catch can restore each affected product.
        var kezdetiAllapotok = erintettTermekek
            .Select(id => TermekCikkszamKezelo.RogzitAllapotot(adatbazis, id))
            .ToArray();
        DataRow? ujForrasSor = null;
        try
        {
            foreach (var rossz in athelyezendo)
                rossz.Delete();
            TermekCikkszamKezelo.Hozzaad(
                adatbazis, termekId, kod, beszallitoId);
            // The returned link row may already exist, so the catch removes it only if it is in
            // the Added state.
            ujForrasSor = TermekCikkszamKezelo
                .BiztositTermekBeszallitoKapcsolatot(
                    adatbazis, termekId, beszallitoId);

            // If the code and the link already existed and nothing was deleted, there is nothing
            // to save and the delegate is not called.
            if (kotHaszn.GetChanges() is not null || forrasok.GetChanges() is not null)
                mentes();

            foreach (int erintetId in erintettTermekek)
                TermekCikkszamKezelo.FrissitMegjelenitesiOszlopot(
                    adatbazis, erintetId);
        }
        catch
        {
            // Mentetlen változásnál visszaáll a kezdeti állapot; sikeres
            // mentés után csak a megjelenítés frissül.
            if (kotHaszn.GetChanges() is not null ||
                forrasok.GetChanges() is not null)
            {
                // Rows.Remove drops the Added link row from the table entirely.
                if (ujForrasSor?.RowState == DataRowState.Added)
                    forrasok.Rows.Remove(ujForrasSor);
                foreach (var allapot in kezdetiAllapotok)
                    TermekCikkszamKezelo.VisszaallitAllapotot(
                        adatbazis, allapot);
            }
            else
            {
                foreach (int erintetId in erintettTermekek)
                    TermekCikkszamKezelo.FrissitMegjelenitesiOszlopot(
                        adatbazis, erintetId);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns the live binding rows of other products whose trimmed code equals kod
    /// case-insensitively and whose supplier is forrasId or empty.
    /// </summary>
    internal static DataRow[] TevesCikkszamSorok(
        DataSet db, int termekId, string kod, int forrasId)
        => db.Tables["termek_cikkszamok"].Rows.Cast<DataRow>().Where(r =>
            Elo(r) && r.Field<int>("termek_id") != termekId &&
            (r.IsNull("beszallito_id") ||
             r.Field<int?>("beszallito_id") == forrasId) &&
            string.Equals(r.Field<string>("eredeti_cikkszam")?.Trim(), kod.Trim(),
                StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// A row counts as live when it is neither deleted nor detached, so Added, Modified and
    /// Unchanged rows all count.
    /// </summary>
    private static bool Elo(DataRow row)
        => row.RowState != DataRowState.Detached &&
            row.RowState != DataRowState.Deleted;
}
