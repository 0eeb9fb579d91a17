/*
 * Given valid NAV taxpayer data, finds every live partner whose tax number shares its eight-digit
 * core and keeps the one with the smallest sorszam. It folds the others into that partner,
 * overwrites its official fields from NAV and saves. Manual fields are merged only when they do
 * not conflict. References in other tables, stored worksheet drafts and open worksheets are
 * repointed to the surviving id. Row snapshots and a PartnerNavMunkalapFrissites object are
 * captured before any change, so a failure in merging or in the save callback rolls everything
 * back and rethrows.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Meglévő partnert a NAV hivatalos adózóadataival frissít.
/// Az azonos adózót jelölő több partnert összeolvasztja, ha a kézi adataik nem ütköznek.
/// </summary>
internal static class PartnerNavFrissitesKezelo
{
    /// <summary>
    /// Manual text columns that are compared for conflicts and then filled into the surviving
    /// partner from duplicates. The NAV data never writes these.
    /// </summary>
    private static readonly string[] EgyesitendoKeziSzovegOszlopok =
    [
        "eu_adoszam",
        "telefon",
        "kapcsolattarto",
        "email",
        "weboldal",
        "bankszamla",
        "partner_tipus"
    ];

    /// <summary>
    /// Returns the id of the updated partner, or null when no partner matches the NAV tax number.
    /// nyitottMunkalapok, when given, is invoked once, after the conflict check, to get the open
    /// worksheets. adatbazisMentese runs last inside the try, so a failing save also triggers the
    /// rollback.
    /// </summary>
    internal static int? FrissitMeglevoPartnertHaVan(
        DataSet adatbazis,
        NavAdozoAdatok navAdatok,
        Action adatbazisMentese,
        Func<IReadOnlyList<MunkalapAllapot>?>? nyitottMunkalapok = null)
    {
        if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
        if (navAdatok == null) throw new ArgumentNullException(nameof(navAdatok));
        if (adatbazisMentese == null) throw new ArgumentNullException(nameof(adatbazisMentese));
        if (!navAdatok.Ervenyes)
            throw new InvalidOperationException("Érvénytelen NAV-adózóadatból partner nem frissíthető.");

        var partnerek = adatbazis.Tables["partnerek"]
            ?? throw new InvalidOperationException("A NAV partnerfrissítéshez hiányzik a partnerek tábla.");
        var egyezok = KeresEgyezoPartnereket(partnerek, navAdatok.Adoszam);
        if (egyezok.Count == 0) return null;

        // Example: matches with sorszam 12 and 7 give canonical 7 and duplicate 12. References to
        // 12 are moved to 7, and row 12 is deleted.
        var kanonikus = egyezok.OrderBy(PartnerId).First();
        var duplikatumok = egyezok.Where(sor => !ReferenceEquals(sor, kanonikus)).ToList();
        // Conflicts are checked before any snapshot or change, so a throw here leaves the data
        // untouched.
        EllenorizKeziAdatUtkozeseket(kanonikus, duplikatumok);

        // Snapshots must be taken before the first write. The worksheet helper likewise records
        // fingerprint matches while the source data is still unchanged.
        var allapotok = RogzitErintettAllapotokat(adatbazis, egyezok);
        var munkalapok = new PartnerNavMunkalapFrissites(adatbazis, nyitottMunkalapok?.Invoke());
        // Includes the canonical id itself, so drafts and open sheets that already point at it
        // also receive the refreshed NAV name.
        var megszunoIdk = egyezok.Select(PartnerId).ToHashSet();

        try
        {
            EgyesitKeziAdatokat(kanonikus, duplikatumok);
            AlkalmazNavHivatalosAdatokat(kanonikus, navAdatok);

            if (duplikatumok.Count > 0)
            {
                AtkotPartnerHivatkozasokat(adatbazis, duplikatumok.Select(PartnerId).ToHashSet(), PartnerId(kanonikus));
                // Deleting only after repointing leaves no live row referring to a removed partner
                // id.
                foreach (var duplikatum in duplikatumok) duplikatum.Delete();
            }

            munkalapok.Alkalmaz(adatbazis, megszunoIdk, PartnerId(kanonikus), Szoveg(kanonikus, "nev"));
            adatbazisMentese();
        }
        catch
        {
            // The worksheet state is restored first. Row snapshots are then restored in reverse of
            // capture order, so the partner rows, appended last, come back first. The original
            // exception is rethrown.
            munkalapok.Visszaallit();
            for (var i = allapotok.Count - 1; i >= 0; i--) DataRowAllapotKezelo.Visszaallit(allapotok[i]);
            throw;
        }

        return PartnerId(kanonikus);
    }

    /// <summary>
    /// Unlike PartnerAdoszamKezelo.KeresMeglevoPartnert, this returns every matching live row
    /// rather than the first. An invalid NAV number or a missing adoszam column gives an empty
    /// list.
    /// </summary>
    private static List<DataRow> KeresEgyezoPartnereket(DataTable partnerek, string adoszam)
    {
        var torzsszam = PartnerAdoszamKezelo.MagyarTorzsszam(adoszam);
        if (torzsszam.Length != 8 || !partnerek.Columns.Contains("adoszam")) return [];
        return partnerek.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && !sor.IsNull("adoszam")
                && string.Equals(
                    PartnerAdoszamKezelo.MagyarTorzsszam(Convert.ToString(sor["adoszam"])),
                    torzsszam,
                    StringComparison.Ordinal))
            .ToList();
    }

    private static void EllenorizKeziAdatUtkozeseket(DataRow kanonikus, IEnumerable<DataRow> duplikatumok)
    {
        var sorok = new[] { kanonikus }.Concat(duplikatumok).ToList();
        foreach (var oszlop in EgyesitendoKeziSzovegOszlopok)
        {
            var ertekek = sorok.Select(sor => Szoveg(sor, oszlop))
                .Where(ertek => ertek.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ertekek.Count > 1)
                throw new InvalidOperationException(
                    "A NAV alapján ugyanaz az adózó több partnerként szerepel, de a(z) '" + oszlop +
                    "' kézi adat eltér. Automatikus összeolvasztás adatvesztés nélkül nem végezhető el.");
        }

        // Discounts are compared as numbers. Two rows with 5 and a third with none pass, while 5
        // and 10 throw.
        var kedvezmenyek = sorok.Select(sor => Decimalis(sor, "kedvezmeny_szazalek"))
            .Where(ertek => ertek.HasValue)
            .Select(ertek => ertek!.Value)
            .Distinct()
            .ToList();
        if (kedvezmenyek.Count > 1)
            throw new InvalidOperationException(
                "A NAV alapján ugyanaz az adózó több partnerként szerepel, de a partnerkedvezmények eltérnek. " +
                "Automatikus összeolvasztás adatvesztés nélkül nem végezhető el.");
    }

    /// <summary>
    /// Snapshots every live row in other tables whose partner_id belongs to a matched partner,
    /// which are exactly the rows AtkotPartnerHivatkozasokat may rewrite. The matched partner rows
    /// themselves are added after them.
    /// </summary>
    private static List<DataRowAllapotPillanatkep> RogzitErintettAllapotokat(DataSet adatbazis, IEnumerable<DataRow> partnerSorok)
    {
        var partnerek = partnerSorok.ToList();
        var erintettIdk = partnerek.Select(PartnerId).ToHashSet();
        var eredmeny = new List<DataRowAllapotPillanatkep>();

        foreach (DataTable tabla in adatbazis.Tables)
        {
            if (string.Equals(tabla.TableName, "partnerek", StringComparison.Ordinal)
                || !tabla.Columns.Contains("partner_id")) continue;
            foreach (DataRow sor in tabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached
                    || sor.IsNull("partner_id")) continue;
                if (!erintettIdk.Contains(Convert.ToInt32(sor["partner_id"]))) continue;
                eredmeny.Add(DataRowAllapotKezelo.Rogzit(sor));
            }
        }
        eredmeny.AddRange(partnerek.Select(DataRowAllapotKezelo.Rogzit));
        return eredmeny;
    }

    /// <summary>
    /// Only blank fields of the canonical row are filled. The conflict check allows at most one
    /// distinct nonempty value per column, so the order of duplicates does not change the result.
    /// </summary>
    private static void EgyesitKeziAdatokat(DataRow kanonikus, IEnumerable<DataRow> duplikatumok)
    {
        foreach (var duplikatum in duplikatumok)
        {
            foreach (var oszlop in EgyesitendoKeziSzovegOszlopok)
            {
                if (Szoveg(kanonikus, oszlop).Length == 0 && Szoveg(duplikatum, oszlop).Length > 0)
                    BeallitSzoveget(kanonikus, oszlop, Szoveg(duplikatum, oszlop));
            }
            // Decimalis returns null when the column is missing, so the discount is assigned only
            // when the column exists.
            if (!Decimalis(kanonikus, "kedvezmeny_szazalek").HasValue && Decimalis(duplikatum, "kedvezmeny_szazalek").HasValue)
                kanonikus["kedvezmeny_szazalek"] = Decimalis(duplikatum, "kedvezmeny_szazalek")!.Value;
            // Flags are combined with OR: the survivor is active, or used, if any merged row was.
            if (kanonikus.Table.Columns.Contains("aktiv"))
                kanonikus["aktiv"] = Logikai(kanonikus, "aktiv") || Logikai(duplikatum, "aktiv");
            if (kanonikus.Table.Columns.Contains("hasznalva"))
                kanonikus["hasznalva"] = Logikai(kanonikus, "hasznalva") || Logikai(duplikatum, "hasznalva");
        }
    }

    /// <summary>
    /// NAV values overwrite the official fields even when the row already had them. A blank NAV
    /// value clears the column to DBNull, and maganszemely is set to false. Columns absent from the
    /// table are skipped by Beallit.
    /// </summary>
    private static void AlkalmazNavHivatalosAdatokat(DataRow partner, NavAdozoAdatok navAdatok)
    {
        BeallitSzoveget(partner, "nev", navAdatok.Nev);
        Beallit(partner, "maganszemely", false);
        BeallitSzoveget(partner, "adoszam", navAdatok.Adoszam);
        BeallitSzoveget(partner, "afa_csoport_adoszam", AfaCsoportAdoszamFrissitendoErtek(partner, navAdatok));
        BeallitSzoveget(partner, "orszag", navAdatok.Orszag);
        BeallitSzoveget(partner, "irsz", navAdatok.Iranyitoszam);
        BeallitSzoveget(partner, "varos", navAdatok.Varos);
        BeallitSzoveget(partner, "cim", navAdatok.Cim);
    }

    /// <summary>
    /// Decides which VAT group tax number to store. It returns empty when the taxpayer is not a
    /// group member, which BeallitSzoveget turns into DBNull. Otherwise it returns the trimmed NAV
    /// value, unless NAV gives an 8-digit core and the stored value is the 11-digit form of the
    /// same core. Example: NAV "87654321" with stored "87654321-5-44" keeps the stored value.
    /// </summary>
    private static string AfaCsoportAdoszamFrissitendoErtek(DataRow partner, NavAdozoAdatok navAdatok)
    {
        if (!navAdatok.AfaCsoportTag) return "";

        var nyers = (navAdatok.AfaCsoportAdoszam ?? "").Trim();
        var szamjegyek = new string(nyers.Where(char.IsDigit).ToArray());
        if (szamjegyek.Length != 8) return nyers;

        var meglevo = Szoveg(partner, "afa_csoport_adoszam");
        var meglevoSzamjegyek = new string(meglevo.Where(char.IsDigit).ToArray());
        if (meglevoSzamjegyek.Length == 11 && string.Equals(meglevoSzamjegyek.Substring(0, 8), szamjegyek, StringComparison.Ordinal))
            return meglevo;
        return nyers;
    }

    /// <summary>
    /// Rewrites partner_id in every non-partner table that has the column, mapping each removed id
    /// to the surviving one. Other ids are left unchanged.
    /// </summary>
    private static void AtkotPartnerHivatkozasokat(DataSet adatbazis, ISet<int> megszunoPartnerIdk, int kanonikusPartnerId)
    {
        foreach (DataTable tabla in adatbazis.Tables)
        {
            if (string.Equals(tabla.TableName, "partnerek", StringComparison.Ordinal) || !tabla.Columns.Contains("partner_id")) continue;
            foreach (DataRow sor in tabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached || sor.IsNull("partner_id")) continue;
                var jelenlegi = Convert.ToInt32(sor["partner_id"]);
                if (megszunoPartnerIdk.Contains(jelenlegi)) sor["partner_id"] = kanonikusPartnerId;
            }
        }
    }

    /// <summary>
    /// Throws when sorszam is missing, because sorting, merging and repointing all depend on this
    /// id.
    /// </summary>
    private static int PartnerId(DataRow sor)
    {
        if (sor?.Table == null || !sor.Table.Columns.Contains("sorszam") || sor.IsNull("sorszam"))
            throw new InvalidOperationException("A partner összeolvasztásához hiányzik a partner azonosítója.");
        return Convert.ToInt32(sor["sorszam"]);
    }

    /// <summary>
    /// Returns trimmed text, with "" for a null row, a missing column or a null value. Trimming
    /// makes " x" and "x" compare equal in the conflict check.
    /// </summary>
    private static string Szoveg(DataRow sor, string oszlop)
    {
        if (sor?.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop)) return "";
        return (Convert.ToString(sor[oszlop]) ?? "").Trim();
    }

    private static decimal? Decimalis(DataRow sor, string oszlop)
    {
        if (sor?.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop)) return null;
        return Convert.ToDecimal(sor[oszlop]);
    }

    private static bool Logikai(DataRow sor, string oszlop) =>
        sor?.Table != null && sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop)
        && Convert.ToBoolean(sor[oszlop]);

    /// <summary>
    /// Whitespace-only or null text is stored as DBNull; anything else is stored trimmed.
    /// </summary>
    private static void BeallitSzoveget(DataRow sor, string oszlop, string ertek) =>
        Beallit(sor, oszlop, string.IsNullOrWhiteSpace(ertek) ? System.DBNull.Value : ertek.Trim());

    private static void Beallit(DataRow sor, string oszlop, object ertek)
    {
        if (sor?.Table?.Columns.Contains(oszlop) == true) sor[oszlop] = ertek ?? System.DBNull.Value;
    }
}

/// <summary>Partner-összeolvasztás munkalap-pillanatképei és visszavonása.</summary>
internal sealed class PartnerNavMunkalapFrissites
{
    /// <summary>
    /// Each stored draft row together with its parsed state, a row snapshot for rollback, and
    /// whether its stored source fingerprint matched the database when captured.
    /// </summary>
    private readonly List<(DataRow Sor, MunkalapPiszkozatSzerializalo.Allapot Allapot,
        DataRowAllapotPillanatkep Pillanat, bool ForrasVan)> piszkozatok = [];
    /// <summary>
    /// For each open worksheet, what was captured before changes: the original partner ids and
    /// name, the original fingerprint (held in FiszkaBizonyIdoTipus), the source type (held in
    /// FiszkaBizonyIdoForrasTipus), and the source id with its match flag.
    /// </summary>
    private readonly List<(MunkalapAllapot Munkalap, int? EladoPartnerId, string EladoPartnerNev,
        int? MentettPartnerId, int? UjSzallitolevelPartnerId,
        string FiszkaBizonyIdoTipus, string FiszkaBizonyIdoForrasTipus,
        (int? Id, bool ForrasVan) FiszkaBizonyIdo)> elok = [];

    /// <summary>
    /// Must be built before the merge changes any data, because each fingerprint match is judged
    /// against the unchanged source.
    /// </summary>
    internal PartnerNavMunkalapFrissites(DataSet db, IReadOnlyList<MunkalapAllapot>? nyitott)
    {
        if (db.Tables.Contains("munkalap_piszkozatok"))
        {
            foreach (DataRow sor in MunkalapPiszkozatSorKezelo.Olvas(db))
            {
                // Drafts of type NavBevetelezesJavitas are left out, so they are neither repointed
                // nor restored.
                if ((string)sor["tipus"] == "NavBevetelezesJavitas") continue;
                var allapot = MunkalapPiszkozatSzerializalo.Olvas(new MunkalapPiszkozat(
                    Convert.ToString(sor["kulcs"])!, Convert.ToString(sor["tipus"])!,
                    Convert.ToString(sor["allapot_json"])!));
                piszkozatok.Add((sor, allapot, DataRowAllapotKezelo.Rogzit(sor),
                    ForrasEgyezik(db, allapot.Tipus, allapot.ForrasId, allapot.ForrasUjjlenyomat)));
            }
        }

        foreach (var munkalap in (nyitott ?? Array.Empty<MunkalapAllapot>()).Where(m => m != null).Distinct())
        {
            var e = munkalap.EladasiAdatok;
            // The type is Eladas when sale data exists, Bevetelezes when receipt data exists, and
            // otherwise BevetelezesAr. The source id is the first present of the delivery note id,
            // the receipt id and the closed receipt id.
            var tipus = e != null ? "Eladas" : munkalap.BevetelezesiAdatok != null ? "Bevetelezes" : "BevetelezesAr";
            int? fiszkaBizonyIdo = e?.SzallitolevelId
                ?? munkalap.BevetelezesiAdatok?.BevetelezesId
                ?? munkalap.LezartBevetelezes?.BevetelezesId;
            elok.Add((munkalap, e?.PartnerId, e?.PartnerNev, e?.MentettPartnerId, e?.UjSzallitolevelJovahagyottPartnerId,
                munkalap.PiszkozatForrasUjjlenyomat, tipus,
                (fiszkaBizonyIdo, ForrasEgyezik(db, tipus, fiszkaBizonyIdo, munkalap.PiszkozatForrasUjjlenyomat))));
        }
    }

    /// <summary>
    /// A missing id or fingerprint counts as no match. So does an InvalidOperationException thrown
    /// while computing the current fingerprint.
    /// </summary>
    private static bool ForrasEgyezik(DataSet db, string tipus, int? id, string? ujjlenyomat)
    {
        if (!id.HasValue || string.IsNullOrEmpty(ujjlenyomat)) return false;
        try { return ujjlenyomat == MunkalapPiszkozatSzerializalo.ForrasUjjlenyomat(db, tipus, id.Value); }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Repoints partner references in drafts and open sheets from any id in erintettIdk to
    /// partnerId. It also recomputes fingerprints that matched before the merge, so they keep
    /// matching the changed data. A fingerprint that was already stale is left as it was.
    /// </summary>
    internal void Alkalmaz(DataSet db, ISet<int> erintettIdk, int partnerId, string nev)
    {
        foreach (var (sor, szamito, _, forrasVan) in piszkozatok)
        {
            var modosult = false;
            var szamito_ = szamito;
            // Returns false when the field is absent or JSON null, throws on a non-integer or
            // non-positive id, and rewrites the field only when the id is affected.
            bool Atkot(string mezo)
            {
                if (!szamito_.Adatok.TryGetValue(mezo, out var el)
                    || el.ValueKind == System.Text.Json.JsonValueKind.Null) return false;
                if (!el.TryGetInt32(out var id) || id <= 0)
                    throw new InvalidOperationException("Sérült piszkozat-partnerhivatkozás.");
                if (!erintettIdk.Contains(id)) return false;
                szamito_.Adatok[mezo] = System.Text.Json.JsonSerializer.SerializeToElement(partnerId);
                return true;
            }
            // Partner fields are handled only for Eladas drafts. The name is replaced only
            // together with PartnerId.
            if (szamito.Tipus == "Eladas")
            {
                if (Atkot("PartnerId"))
                {
                    szamito_.Adatok["PartnerNev"] = System.Text.Json.JsonSerializer.SerializeToElement(nev);
                    modosult = true;
                }
                modosult |= Atkot("MentettPartnerId");
                modosult |= Atkot("UjSzallitolevelJovahagyottPartnerId");
            }
            if (forrasVan)
            {
                // ForrasId has a value here, because forrasVan can be true only when the id had a
                // value at capture.
                var ujUjjlenyomat = MunkalapPiszkozatSzerializalo.ForrasUjjlenyomat(db, szamito_.Tipus, szamito_.ForrasId!.Value);
                modosult |= szamito.ForrasUjjlenyomat != ujUjjlenyomat;
                szamito_.ForrasUjjlenyomat = ujUjjlenyomat;
            }
            // allapot_json is rewritten only when a partner field or the fingerprint actually
            // changed.
            if (modosult) sor["allapot_json"] = MunkalapPiszkozatSzerializalo.Csomagol(szamito_).AllapotJson;
        }

        foreach (var e in elok)
        {
            Atvezet(e.Munkalap.EladasiAdatok, erintettIdk, partnerId, nev);
            if (e.FiszkaBizonyIdo.ForrasVan)
                e.Munkalap.PiszkozatForrasUjjlenyomat = MunkalapPiszkozatSzerializalo.ForrasUjjlenyomat(
                    db, e.FiszkaBizonyIdoForrasTipus, e.FiszkaBizonyIdo.Id!.Value);
        }
    }

    /// <summary>
    /// Applies the same repointing to a live sale sheet: each id found in erintettIdk becomes
    /// partnerId, and a null nev is stored as an empty name.
    /// </summary>
    internal static void Atvezet(EladasiMunkalapAdatok? e, ISet<int> erintettIdk, int partnerId, string nev)
    {
        if (e == null) return;
        if (e.PartnerId.HasValue && erintettIdk.Contains(e.PartnerId.Value)) { e.PartnerId = partnerId; e.PartnerNev = nev ?? ""; }
        if (e.MentettPartnerId.HasValue && erintettIdk.Contains(e.MentettPartnerId.Value)) e.MentettPartnerId = partnerId;
        if (e.UjSzallitolevelJovahagyottPartnerId.HasValue && erintettIdk.Contains(e.UjSzallitolevelJovahagyottPartnerId.Value))
            e.UjSzallitolevelJovahagyottPartnerId = partnerId;
    }

    /// <summary>
    /// Undoes Alkalmaz. Draft rows return to their snapshots, and open sheets get back their
    /// original partner fields and fingerprint.
    /// </summary>
    internal void Visszaallit()
    {
        foreach (var (_, _, pillanat, _) in piszkozatok) DataRowAllapotKezelo.Visszaallit(pillanat);
        foreach (var e in elok)
        {
            var ea = e.Munkalap.EladasiAdatok;
            if (ea != null)
            {
                ea.PartnerId = e.EladoPartnerId;
                ea.PartnerNev = e.EladoPartnerNev;
                ea.MentettPartnerId = e.MentettPartnerId;
                ea.UjSzallitolevelJovahagyottPartnerId = e.UjSzallitolevelPartnerId;
            }
            e.Munkalap.PiszkozatForrasUjjlenyomat = e.FiszkaBizonyIdoTipus;
        }
    }
}
