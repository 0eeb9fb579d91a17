/*
 * Manages the sajat_vonalkod column of the leltar DataTable. It validates own codes, fills in or
 * replaces them, and checks or builds the matching SQLite unique index. Current codes are 10-digit
 * numbers drawn at random. Each draw avoids a reserved set made of every active own code and every
 * external code in the vonalkod table. Legacy codes are EAN-8 values built from seven-digit
 * bodies. The bulk methods first validate every active product, then gather the new values in a
 * dictionary and write them only at the end, so a failed check or failed generation writes no new
 * code.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>
/// A leltar.sajat_vonalkod értékeinek ellenőrizhető bekészletezését és
/// alkalmazásfüggő Code128C kódképzését végzi egyetlen típusú, egységes 10 karakteres alakban.
/// </summary>
public static class SajatVonalkodKezelo
{
    /// <summary>
    /// LetezikEgyediIndex and BiztositEgyediIndexet spell these names out literally in their SQL,
    /// so changing a constant here does not change that SQL.
    /// </summary>
    public const string TermekTablaNev = "leltar";
    public const string OszlopNev = "sajat_vonalkod";
    public const string EgyediIndexNev = "ux_leltar_sajat_vonalkod";
    /// <summary>
    /// Bounds of the seven-digit bodies that GeneralRegiEan8Kodot searches first: 1,000,000 bodies,
    /// 9,000,000 to 9,999,999.
    /// </summary>
    private const int ElsoSajatKodTorze = 9_000_000;
    private const int UtolsoSajatKodTorze = 9_999_999;

    /// <summary>Teljes, ellenőrző számjegyet is tartalmazó EAN-8 kód (8 számjegy).</summary>
    public static bool ErvenyesEan8(string? vonalkod)
    {
        // Normalization runs before the length and digit checks, so the check applies to the same
        // form of the code that is stored and compared elsewhere.
        var kod = VonalkodKezelo.Normalizal(vonalkod);
        if (kod.Length != 8 || kod.Any(karakter => karakter is < '0' or > '9')) return false;
        var sulyozottOsszeg = 0;
        for (var i = 0; i < 7; i++)
        {
            var szamjegy = kod[i] - '0';
            // Weights alternate 3,1,3,1,… from the first digit. For "90000003" the sum is 9×3 =
            // 27.
            sulyozottOsszeg += i % 2 == 0 ? szamjegy * 3 : szamjegy;
        }

        // The outer % 10 turns a remainder of 0 into check digit 0 instead of 10. In the example,
        // (10 − 7) % 10 = 3, so "90000003" is valid.
        var elvart = (10 - sulyozottOsszeg % 10) % 10;
        return kod[7] - '0' == elvart;
    }

    /// <summary>Igaz, ha a saját vonalkód kizárólag 10 számjegyből áll.</summary>
    public static bool ErvenyesCode128C(string? vonalkod)
    {
        var kod = VonalkodKezelo.Normalizal(vonalkod);
        // A leading zero passes this check, although GeneralVeletlenKodot never produces one.
        return kod.Length == 10 && kod.All(c => c is >= '0' and <= '9');
    }

    /// <summary>
    /// A régi EAN-8 saját kódokat Code128C kódra cseréli, a régi kódokat pedig
    /// külső vonalkódként a termékhez rendeli.
    /// </summary>
    public static void AtallitCode128CKodokra(DataSet adatbazis)
    {
        // The old EAN-8 codes and their product ids must be captured here, before
        // BiztositCode128CKodokat overwrites the column.
        var regiKodok = adatbazis?.Tables[TermekTablaNev]?.Rows.Cast<DataRow>()
            .Where(AktivSor)
            .Where(sor => ErvenyesEan8(SajatKod(sor)))
            .Select(sor => (Id: TermekId(sor), Kod: SajatKod(sor))).ToList();

        // Allowing legacy conversion makes valid EAN-8 own codes acceptable input, and each one is
        // replaced by a fresh 10-digit code.
        BiztositCode128CKodokat(adatbazis!, regiKodAtalakithato: true);
        if (regiKodok?.Count > 0)
        {
            // Each captured old code is then handed to VonalkodKezelo.Hozzarendel with its former
            // product id, through a single session.
            var munkamenet = VonalkodKezelo.LetrehozHozzaadasiMunkamenetet(adatbazis!);
            foreach (var regi in regiKodok)
                VonalkodKezelo.Hozzarendel(munkamenet, regi.Kod, regi.Id);
        }
    }

    /// <summary>Minden aktív termék saját kódját új Code128C kódra cseréli.</summary>
    public static void UjrageneralCode128CKodokat(DataSet adatbazis)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        if (adatbazis.Tables[TermekTablaNev] is not { } termekek)
        {
            throw new InvalidOperationException("Hiányzik a terméktábla.");
        }

        BiztositOszlopot(termekek);
        // The reserved set already contains every current own code, so no product can get its
        // previous code back.
        var foglalt = FoglaltKodok(adatbazis);
        var ujKodok = new Dictionary<DataRow, string>();
        foreach (var sor in termekek.Rows.Cast<DataRow>().Where(AktivSor))
        {
            // Unlike BiztositCode128CKodokat, the existing codes are not validated here; every
            // active row gets a new code whatever it held.
            var uj = GeneralUjat(foglalt);
            // Adding each new code to the reserved set at once keeps two products in this run from
            // drawing the same value.
            foglalt.Add(uj);
            ujKodok.Add(sor, uj);
        }

        // Writing happens only after every code has been drawn, so a generation failure leaves all
        // rows unchanged.
        foreach (var pár in ujKodok)
            pár.Key[OszlopNev] = pár.Value;
    }

    /// <summary>Hiányzó vagy (engedélyezés esetén) régi EAN-8 saját kódok helyett Code128C kódot rendel a termékekhez.</summary>
    private static void BiztositCode128CKodokat(DataSet adatbazis, bool regiKodAtalakithato)
    {
        if (adatbazis?.Tables[TermekTablaNev] is not { } termekek)
        {
            return;
        }

        // The column has to exist before SajatKod and the writes further down can use it.
        BiztositOszlopot(termekek);
        var termekek2 = termekek.Rows.Cast<DataRow>().Where(AktivSor).OrderBy(TermekId).ToList();
        var foglalt = FoglaltKodok(adatbazis!);
        var saját = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var ujKodok = new Dictionary<DataRow, string>();
        // A missing vonalkod table simply means there are no external codes to check against.
        var vonalkodok = adatbazis!.Tables["vonalkod"]?.Rows.Cast<DataRow>().Where(AktivSor).ToList() ?? [];
        var külsőKódok = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        // Builds a map from normalized external code to the product ids that carry it. Null codes
        // or ids are ignored.
        foreach (var sor in vonalkodok.Where(r => !r.IsNull("kod") && !r.IsNull("sorsz")))
        {
            KeresVagyLetrehoz(külsőKódok, VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"])))
                .Add(Convert.ToInt32(sor["sorsz"]));
        }
        foreach (var sor in termekek2)
        {
            var jelenlegi = SajatKod(sor);
            // Empty codes skip validation here. The second loop then gives them a new code,
            // because an empty string is not a valid Code128C.
            if (jelenlegi.Length == 0)
            {
                continue;
            }
            // The code is accepted when it is a 10-digit code, or, when legacy conversion is
            // allowed, a valid EAN-8 code. Anything else stops the whole run.
            if (!ErvenyesCode128C(jelenlegi) && (!regiKodAtalakithato || !ErvenyesEan8(jelenlegi)))
            {
                throw new InvalidOperationException(
                    $"{TermekHivatkozas(sor)} saját vonalkódja nem 10 számjegyű Code128C kód: „{jelenlegi}”.");
            }
            // Own codes must be unique across active products, compared case-insensitively.
            if (!saját.TryAdd(jelenlegi, TermekId(sor)))
            {
                throw new InvalidOperationException($"Több termékhez tartozó saját vonalkód: {jelenlegi}");
            }
            // An own code may appear among external codes only on the same product. For example,
            // "90000003" as an external code of #5 blocks it as the own code of #7.
            if (külsőKódok.TryGetValue(jelenlegi, out var külsőAzonosítók) &&
                külsőAzonosítók.Any(id => id != TermekId(sor)))
            {
                throw new InvalidOperationException($"Másik termék külső kódjával ütköző saját vonalkód: {jelenlegi}");
            }
        }
        foreach (var sor in termekek2)
        {
            var jelenlegi = SajatKod(sor);
            // Valid 10-digit codes are kept. Empty or EAN-8 codes get a fresh random code.
            var uj = ErvenyesCode128C(jelenlegi) ? jelenlegi : GeneralUjat(foglalt);
            foglalt.Add(uj);
            ujKodok.Add(sor, uj);
        }

        foreach (var pár in ujKodok)
        {
            // Only rows whose stored value actually differs are written.
            if (!string.Equals(Convert.ToString(pár.Key[OszlopNev]), pár.Value, StringComparison.Ordinal))
            {
                pár.Key[OszlopNev] = pár.Value;
            }
        }
    }

    private static string GeneralVeletlenKodot(HashSet<string> foglaltKodok)
    {
        // Tries at most 1000 random codes before giving up.
        for (var próba = 0; próba < 1000; próba++)
        {
            // The first digit comes from 1–9 and the other nine digits are zero-padded, so the
            // code is always 10 digits long with no leading zero. For example, 4 and 123 give
            // "4000000123".
            var kod = RandomNumberGenerator.GetInt32(1, 10).ToString(CultureInfo.InvariantCulture) +
                      RandomNumberGenerator.GetInt32(1_000_000_000).ToString("D9", CultureInfo.InvariantCulture);
            if (!foglaltKodok.Contains(kod))
            {
                return kod;
            }
        }

        throw new InvalidOperationException(
            "Nem sikerült ütközésmentes véletlen saját vonalkódot létrehozni.");
    }

    /// <summary>A terméksor normalizált saját vonalkódját adja vissza, hiányzó érték esetén üres szöveget.</summary>
    public static string SajatKod(DataRow? termek)
        => termek?.Table?.Columns.Contains(OszlopNev) == true && !termek.IsNull(OszlopNev)
            ? VonalkodKezelo.Normalizal(Convert.ToString(termek[OszlopNev]))
            : "";

    /// <summary>
    /// Az új leltári termékhez üresen hagyott saját kóddal publikus 10 számjegyű Code128C azonosítót
    /// rendel. Érvénytelen meglévő kód esetén elutasítja.
    /// </summary>
    public static string BiztositUjTermeknek(DataSet adatbazis,
        DataRow ujTermek,
        IEnumerable<string>? tovabbiFoglaltKodok = null)
    {
        if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
        // ReferenceEquals requires the row to belong to this DataSet's leltar table. A row made
        // with that table's NewRow passes even before it is added.
        if (ujTermek == null || ujTermek.Table == null ||
            !ReferenceEquals(adatbazis.Tables[TermekTablaNev], ujTermek.Table))
        {
            throw new InvalidOperationException("Saját vonalkód csak leltári terméksorhoz készíthető.");
        }
        var oszlop = BiztositOszlopot(ujTermek.Table);
        var kod = SajatKod(ujTermek);
        if (kod.Length > 0)
        {
            // A code that was filled in beforehand is accepted only in 10-digit form; an EAN-8
            // code is rejected here.
            if (!ErvenyesCode128C(kod))
            {
                throw new InvalidOperationException(
                    $"A termék saját vonalkódja nem 10 számjegyű Code128C kód: „{kod}”.");
            }
            // Writes the normalized form back, so the stored value matches what later comparisons
            // use.
            ujTermek[oszlop] = kod;
            return kod;
        }
        // Extra reserved codes let a caller exclude values that are not yet in the DataSet.
        var uj = GeneralUjat(adatbazis, tovabbiFoglaltKodok);
        ujTermek[oszlop] = uj;
        return uj;
    }

    /// <summary>Publikus 10 számjegyű Code128C azonosítót generál. Külső vonalkód nem frissül.</summary>
    public static string GeneralUjat(DataSet adatbazis,
        IEnumerable<string>? tovabbiFoglaltKodok = null)
    {
        if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
        // Only reads the tables: the returned code is not written to any row.
        var foglaltKodok = FoglaltKodok(adatbazis);
        foreach (var kód in tovabbiFoglaltKodok ?? Enumerable.Empty<string>())
        {
            // Extra codes are normalized the same way as stored ones, so they match entries in the
            // reserved set.
            foglaltKodok.Add(VonalkodKezelo.Normalizal(kód));
        }
        return GeneralUjat(foglaltKodok);
    }

    /// <summary>Csak az oszlopot készíti elő, kódot nem számol.</summary>
    public static void BiztositSajatVonalkodOszlopot(DataSet adatbazis)
    {
        if (adatbazis?.Tables[TermekTablaNev] is { } termekek)
        {
            BiztositOszlopot(termekek);
        }
    }

    /// <summary>Index létrehozása előtt hiányzó kódokat ellenőrzött forrásadat alapján készíti elő.</summary>
    public static void BiztositHianyzoSajatVonalkodokat(DataSet adatbazis)
    {
        // Legacy conversion is off here, so any EAN-8 own code makes this throw.
        BiztositCode128CKodokat(adatbazis, regiKodAtalakithato: false);
    }

    public static void ElokeszitRegiAdatokatMigraciohoz(DataSet adatbazis)
    {
        // Legacy EAN-8 handling: keeps valid own codes, may promote a single external EAN-8 code
        // to the own code, and otherwise generates EAN-8 codes.
        BiztositSajatVonalkodokat(adatbazis, egyertelmuRegiEan8Atveheto: true);
    }

    /// <summary>
    /// Régi adatoknál a hiányzó saját kódokat EAN-8 kóddal pótolja; engedélyezés esetén
    /// a termék egyértelmű külső EAN-8 kódját saját kóddá emeli.
    /// </summary>
    private static void BiztositSajatVonalkodokat(DataSet adatbazis, bool egyertelmuRegiEan8Atveheto)
    {
        if (adatbazis?.Tables[TermekTablaNev] is not { } termekek) return;
        var oszlop = BiztositOszlopot(termekek);
        var termekek2 = termekek.Rows.Cast<DataRow>().Where(AktivSor).OrderBy(TermekId).ToList();
        var vonalkodok = adatbazis.Tables["vonalkod"]?
            .Rows.Cast<DataRow>().Where(AktivSor).ToList()
            ?? [];

        var saját = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var külső = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        var külsőKódok = new Dictionary<int, HashSet<string>>();
        var foglaltKodok = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ujKodok = new Dictionary<DataRow, string>();
        var törlendőKülsőKódok = new HashSet<DataRow>();

        // First pass: every non-empty own code must be a valid EAN-8 code owned by a single
        // product id. Rows whose raw value differs from the normalized form are queued for a
        // rewrite.
        foreach (var sor in termekek2)
        {
            var termékId = TermekId(sor);
            var kod = SajatKod(sor);
            if (kod.Length == 0) continue;
            if (!ErvenyesEan8(kod))
            {
                throw new InvalidOperationException(
                    $"{TermekHivatkozas(sor)} saját vonalkódja nem érvényes EAN-8 kód: „{kod}”.");
            }

            if (saját.TryGetValue(kod, out var márFoglaló) && márFoglaló != termékId)
            {
                throw new InvalidOperationException(
                    $"A(z) „{kod}” saját vonalkód több termékhez tartozik (#{márFoglaló}, #{termékId}).");
            }

            saját[kod] = termékId;
            foglaltKodok.Add(kod);
            if (!string.Equals(Convert.ToString(sor[oszlop]), kod, StringComparison.Ordinal))
            {
                ujKodok.Add(sor, kod);
            }
        }

        // Second pass: every external code is reserved. A code-to-products map is built, and for
        // valid EAN-8 codes also a product-to-codes map.
        foreach (var sor in vonalkodok)
        {
            if (sor.IsNull("kod") || sor.IsNull("sorsz")) continue;
            var kod = VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"]));
            if (kod.Length == 0) continue;
            var termékId = Convert.ToInt32(sor["sorsz"]);
            foglaltKodok.Add(kod);
            KeresVagyLetrehoz(külső, kod).Add(termékId);
            if (ErvenyesEan8(kod))
            {
                if (!külsőKódok.TryGetValue(termékId, out var termékKódjai))
                {
                    termékKódjai = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    külsőKódok.Add(termékId, termékKódjai);
                }
                termékKódjai.Add(kod);
            }
        }

        foreach (var sor in termekek2)
        {
            var termékId = TermekId(sor);
            var kod = SajatKod(sor);
            // A product that already has an own code keeps it. Its external rows that repeat the
            // same code are queued for deletion.
            if (kod.Length > 0)
            {
                if (külső.TryGetValue(kod, out var foglalók) &&
                    foglalók.Any(id => id != termékId))
                {
                    throw new InvalidOperationException(
                        $"A(z) „{kod}” saját vonalkód másik termék külső vonalkódjai között is szerepel (#" +
                        string.Join(", #", foglalók.OrderBy(id => id)) + ").");
                }
                foreach (var törlendő in KulsoKodSorok(vonalkodok, termékId, kod))
                    törlendőKülsőKódok.Add(törlendő);
                continue;
            }

            if (!külsőKódok.TryGetValue(termékId, out var jelöltek))
            {
                jelöltek = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            // With two or more EAN-8 external candidates the choice is ambiguous, so the product
            // is left without an own code.
            if (jelöltek.Count > 1) continue;

            string uj;
            // Example: product #7 has no own code and exactly one external code, "90000003", used
            // by no other product. That code becomes its own code and its external row is deleted.
            if (egyertelmuRegiEan8Atveheto && jelöltek.Count == 1)
            {
                uj = jelöltek.Single();
                var tulajok = külső[uj];
                if (tulajok.Any(id => id != termékId))
                {
                    throw new InvalidOperationException(
                        $"A(z) „{uj}” EAN-8 vonalkód több termékhez tartozik (#" +
                        string.Join(", #", tulajok.OrderBy(id => id)) +
                        "); saját kóddá nem emelhető át.");
                }
                if (saját.TryGetValue(uj, out var márFoglaló) && márFoglaló != termékId)
                {
                    throw new InvalidOperationException(
                        $"A(z) „{uj}” EAN-8 vonalkód már a(z) #{márFoglaló} termék saját kódja.");
                }
                foreach (var törlendő in KulsoKodSorok(vonalkodok, termékId, uj))
                    törlendőKülsőKódok.Add(törlendő);
            }
            else
            {
                // Without a single candidate, or when promotion is off, a new EAN-8 code is
                // generated from the product id.
                uj = GeneralRegiEan8Kodot(foglaltKodok, termékId);
                foglaltKodok.Add(uj);
            }
            // Recording the new owner makes a later product that tries to promote the same code
            // fail the check at the previous step.
            saját[uj] = termékId;
            ujKodok.Add(sor, uj);
        }

        // Writes come before deletions. All queued external rows were collected while the list was
        // still intact.
        foreach (var uj in ujKodok)
        {
            uj.Key[oszlop] = uj.Value;
        }

        foreach (var sor in törlendőKülsőKódok)
        {
            sor.Delete();
        }
    }

    /// <returns>Igaz, ha minden leltári termék saját vonalkódja 10 számjegyű Code128C kód, és nincs ütközés.</returns>
    public static bool MindenSajatKodErvenyesEsEgyedi(DataSet adatbazis)
    {
        var termekek = adatbazis?.Tables[TermekTablaNev];
        // A missing table or column counts as not valid.
        if (termekek == null || !termekek.Columns.Contains(OszlopNev))
        {
            return false;
        }

        var egyediErtekek = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sor in termekek.Rows.Cast<DataRow>().Where(AktivSor))
        {
            var kod = SajatKod(sor);
            // Empty codes are allowed. A non-empty code fails on a bad format or on a
            // case-insensitive repeat. External codes are not compared here.
            if (kod.Length > 0 && (!ErvenyesCode128C(kod) || !egyediErtekek.Add(kod)))
                return false;
        }

        return true;
    }

    internal static bool LetezikEgyediIndex(SqliteConnection kapcsolat,
        SqliteTransaction? tranzakcio = null)
    {
        if (kapcsolat == null) throw new ArgumentNullException(nameof(kapcsolat));
        using (var parancs = kapcsolat.CreateCommand())
        {
            parancs.Transaction = tranzakcio;
            // index_list columns: 1 is the name, 2 is the unique flag, 4 is the partial flag. The
            // index has to be unique and partial.
            parancs.CommandText = "PRAGMA index_list(\"leltar\");";
            var indexMegvan = false;
            using var olvasó = parancs.ExecuteReader();
            while (olvasó.Read())
            {
                var nev = olvasó.IsDBNull(1) ? "" : olvasó.GetString(1);
                var egyedi = !olvasó.IsDBNull(2) && olvasó.GetInt32(2) != 0;
                var reszleges = !olvasó.IsDBNull(4) && olvasó.GetInt32(4) != 0;
                if (string.Equals(nev, EgyediIndexNev, StringComparison.Ordinal)
                    && egyedi && reszleges)
                {
                    indexMegvan = true;
                    break;
                }
            }

            if (!indexMegvan) return false;
        }

        using (var second = kapcsolat.CreateCommand())
        {
            second.Transaction = tranzakcio;
            // index_xinfo columns: 2 is the column name, 3 is the descending flag, 4 is the
            // collation, 5 is the key flag. Non-key rows are skipped.
            second.CommandText = "PRAGMA index_xinfo(\"ux_leltar_sajat_vonalkod\");";
            var kulcsOszlopok = 0;
            using var olvasó = second.ExecuteReader();
            while (olvasó.Read())
            {
                if (olvasó.IsDBNull(5) || olvasó.GetInt32(5) == 0) continue;
                kulcsOszlopok++;
                var oszlop = olvasó.IsDBNull(2) ? "" : olvasó.GetString(2);
                var csökkenő = !olvasó.IsDBNull(3) && olvasó.GetInt32(3) != 0;
                var collate = olvasó.IsDBNull(4) ? "" : olvasó.GetString(4);
                if (!string.Equals(oszlop, OszlopNev, StringComparison.Ordinal) || csökkenő
                    || !string.Equals(collate, "NOCASE", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            // Exactly one key column is allowed: sajat_vonalkod, ascending, with NOCASE collation.
            if (kulcsOszlopok != 1) return false;
        }

        // Az index SQL-jét szóközök és idézőjelek elhagyása után a részleges feltételre ellenőrzi.
        using var sema = kapcsolat.CreateCommand();
        sema.Transaction = tranzakcio;
        sema.CommandText = "SELECT sql FROM sqlite_schema WHERE type = 'index' AND name = $nev AND tbl_name = $tabla;";
        sema.Parameters.AddWithValue("$nev", EgyediIndexNev);
        sema.Parameters.AddWithValue("$tabla", TermekTablaNev);
        // A missing index row gives "" here, which fails the suffix test below.
        var sql = new string((Convert.ToString(sema.ExecuteScalar()) ?? "")
            .Where(karakter => !char.IsWhiteSpace(karakter) && karakter != '"' && karakter != '`'
                               && karakter != '[' && karakter != ']')
            .ToArray()).TrimEnd(';');
        // For the index that BiztositEgyediIndexet creates, the stripped SQL ends in
        // WHERETRIM(sajat_vonalkod)<>''. The single quotes are kept because only double quotes,
        // backticks and brackets are removed.
        return sql.EndsWith("WHERETRIM(sajat_vonalkod)<>''", StringComparison.OrdinalIgnoreCase);
    }

    internal static void BiztositEgyediIndexet(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        if (kapcsolat == null) throw new ArgumentNullException(nameof(kapcsolat));
        // Dropping the index first replaces any index of this name that has a different shape.
        // Both statements run in the caller's transaction.
        using (var eldob = kapcsolat.CreateCommand())
        {
            eldob.Transaction = tranzakcio;
            eldob.CommandText = "DROP INDEX IF EXISTS \"ux_leltar_sajat_vonalkod\";";
            eldob.ExecuteNonQuery();
        }

        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // SQLite fails to create a unique index when rows already hold values that repeat under
        // NOCASE. Blank values are excluded by the WHERE clause.
        parancs.CommandText = "CREATE UNIQUE INDEX \"ux_leltar_sajat_vonalkod\" "
            + "ON \"leltar\" (\"sajat_vonalkod\" COLLATE NOCASE) "
            + "WHERE TRIM(\"sajat_vonalkod\") <> '';";
        parancs.ExecuteNonQuery();
    }

    internal static DataColumn BiztositOszlopot(DataTable termekek)
    {
        if (termekek == null) throw new ArgumentNullException(nameof(termekek));
        var oszlop = termekek.Columns[OszlopNev];
        if (oszlop == null)
        {
            // A new column is non-null text with "" as its default and a length limit of 10.
            oszlop = new DataColumn(OszlopNev, typeof(string))
            {
                AllowDBNull = false,
                DefaultValue = "",
                MaxLength = 10
            };
            termekek.Columns.Add(oszlop);
        }
        else
        {
            if (oszlop.DataType != typeof(string))
            {
                throw new InvalidOperationException("A leltar.sajat_vonalkod oszlop típusa csak szöveg lehet.");
            }
            // Nulls in active rows must become "" first, because ADO.NET refuses to set
            // AllowDBNull to false while a column holds nulls.
            foreach (var sor in termekek.Rows.Cast<DataRow>().Where(AktivSor))
            {
                if (sor.IsNull(oszlop)) sor[oszlop] = "";
            }
            oszlop.MaxLength = 10;
            oszlop.DefaultValue = "";
            oszlop.AllowDBNull = false;
        }

        return oszlop;
    }

    /// <summary>
    /// Builds the reserved set: the union of non-empty normalized own codes and external codes from
    /// active rows, compared case-insensitively.
    /// </summary>
    private static HashSet<string> FoglaltKodok(DataSet adatbazis)
    {
        var kodok = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (adatbazis?.Tables[TermekTablaNev] is { } termekek &&
            termekek.Columns.Contains(OszlopNev))
        {
            foreach (var sor in termekek.Rows.Cast<DataRow>().Where(AktivSor))
            {
                var kod = SajatKod(sor);
                if (kod.Length > 0) kodok.Add(kod);
            }
        }
        if (adatbazis?.Tables["vonalkod"] is { } vonalkodok &&
            vonalkodok.Columns.Contains("kod"))
        {
            foreach (var sor in vonalkodok.Rows.Cast<DataRow>().Where(AktivSor))
            {
                if (sor.IsNull("kod")) continue;
                var kod = VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"]));
                if (kod.Length > 0) kodok.Add(kod);
            }
        }

        return kodok;
    }

    private static string GeneralUjat(HashSet<string> foglaltKodok)
    {
        return GeneralVeletlenKodot(foglaltKodok);
    }

    private static string GeneralRegiEan8Kodot(HashSet<string>? foglaltKodok,
        int? termekId)
    {
        var keszlet = foglaltKodok ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The search starts at a body chosen by the product id and wraps around. For id 42, start
        // = 9,000,000 + 41 = 9,000,041, which gives "90000416".
        const int torzsSzam = UtolsoSajatKodTorze - ElsoSajatKodTorze + 1;
        var start = ElsoSajatKodTorze
            + (termekId is > 0 ? (termekId.Value - 1) % torzsSzam : 0);
        for (var i = start; i <= UtolsoSajatKodTorze; i++)
        {
            var kod = Ean8Kod(i);
            if (!keszlet.Contains(kod)) return kod;
        }
        // It then searches the bodies below the start, and finally 0 to 8,999,999, which are
        // zero-padded such as "0000005" plus a check digit.
        for (var i = ElsoSajatKodTorze; i < start; i++)
        {
            var kod = Ean8Kod(i);
            if (!keszlet.Contains(kod)) return kod;
        }
        for (var i = 0; i < ElsoSajatKodTorze; i++)
        {
            var kod = Ean8Kod(i);
            if (!keszlet.Contains(kod)) return kod;
        }

        throw new InvalidOperationException(
            "Nem maradt szabad EAN-8 kód a saját vonalkód létrehozásához.");
    }

    private static string Ean8Kod(int hetSzamjegyuTorzs)
    {
        // Pads the body to seven digits and appends the check digit computed as in ErvenyesEan8.
        // For example, 9,000,000 gives "90000003".
        var torzs = hetSzamjegyuTorzs.ToString("D7", CultureInfo.InvariantCulture);
        var sulyozottOsszeg = 0;
        for (var i = 0; i < torzs.Length; i++)
        {
            var szamjegy = torzs[i] - '0';
            sulyozottOsszeg += i % 2 == 0 ? szamjegy * 3 : szamjegy;
        }
        var ellenorzo = (10 - sulyozottOsszeg % 10) % 10;
        return torzs + ellenorzo.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the set stored under the key, creating and storing an empty one the first time.
    /// </summary>
    private static HashSet<int> KeresVagyLetrehoz(Dictionary<string, HashSet<int>> index, string kod)
    {
        if (!index.TryGetValue(kod, out var halmaz))
        {
            halmaz = new HashSet<int>();
            index.Add(kod, halmaz);
        }
        return halmaz;
    }

    /// <summary>
    /// Lazily selects active rows for the given product whose normalized code equals kod, ignoring
    /// case.
    /// </summary>
    private static IEnumerable<DataRow> KulsoKodSorok(
        IEnumerable<DataRow> sorok, int termekId, string kod)
        => (sorok ?? Enumerable.Empty<DataRow>()).Where(sor => AktivSor(sor)
            && !sor.IsNull("sorsz")
            && Convert.ToInt32(sor["sorsz"]) == termekId
            && !sor.IsNull("kod")
            && string.Equals(VonalkodKezelo.Normalizal(
                Convert.ToString(sor["kod"])), kod, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Deleted and detached rows are excluded. A deleted row's current values cannot be read.
    /// </summary>
    private static bool AktivSor(DataRow sor)
        => sor != null && sor.RowState != DataRowState.Deleted
                       && sor.RowState != DataRowState.Detached;

    /// <summary>A terméksor DataTable-ben tárolt technikai azonosítója.</summary>
    private static int TermekId(DataRow termek)
    {
        // A missing column or a null id throws, so any row without an id stops the bulk methods.
        if (termek == null || !termek.Table.Columns.Contains("azonosito") || termek.IsNull("azonosito"))
        {
            throw new InvalidOperationException("Saját vonalkód nem készíthető termékazonosító nélkül.");
        }

        return Convert.ToInt32(termek["azonosito"]);
    }

    /// <summary>Magyarul, technikai azonosítóval és ha van, névvel jelöli a hibás leltári sort.</summary>
    private static string TermekHivatkozas(DataRow termek)
    {
        var id = TermekId(termek);
        var nev = TermekNev(termek);
        // Gives, for example, "A(z) #12 – Alma termék", or "A(z) #12 termék" when the name is
        // empty.
        return $"A(z) #{id}" + (nev.Length == 0 ? " termék" : $" – {nev} termék");
    }

    /// <summary>Nullázható Nev oszlopnál NULL esetén üres szöveget ad.</summary>
    private static string TermekNev(DataRow termek)
        => termek?.Table?.Columns.Contains("nev") == true && !termek.IsNull("nev")
            ? Convert.ToString(termek["nev"])?.Trim() ?? ""
            : "";
}
