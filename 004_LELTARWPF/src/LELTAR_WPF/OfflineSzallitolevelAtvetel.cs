/*
 * Records an offline delivery note as a local receipt in the DataSet, without calling the issuer.
 * After checking the package, its scope and its tax core, it treats a repeat of the same
 * identifier and hash as a replay and rejects a known document number. It then builds a sales
 * worksheet from items checked against the product table and finds or creates the partner. Saving
 * runs through nested local functions: choosing the partner calls PartnerValasztva, which calls
 * Mentes, and the saver's AdatbazisMentese callback adds the receipt row and calls the caller's
 * mentes, removing the row again if that fails.
 */
namespace LELTAR_WPF;

using System.Data;

using LELTAR.Shared;

/// <summary>Offline szállítólevelet a kibocsátó meghívása nélkül rögzít helyi átvételként az aktív adatbázisban.</summary>
internal static class OfflineSzallitolevelAtvetel
{
    /// <summary>Idempotensen létrehoz egy szállítólevél-bizonylatot.</summary>
    internal static SzallitolevelAtveteliEredmeny Atvesz(DataSet db, OfflineSzallitolevel csomag
        , string hatokor, string adotorzs, Action mentes)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(mentes);
        // The package is checked before any table is read, so a malformed package never reaches
        // the database.
        OfflineSzallitolevelAtadas.Ellenoriz(csomag);
        // The scope is compared case-insensitively, while the tax core must match exactly.
        if (!string.Equals(csomag.Hatokor, hatokor, StringComparison.OrdinalIgnoreCase)
            || csomag.Adotorzs != adotorzs)
            throw new InvalidOperationException("A szállítólevél másik LELTÁR-adatbázishoz vagy kibocsátóhoz tartozik.");
        DataTable atvetelek = db.Tables["offline_szallitolevel_atvetelek"];
        // Format "N" gives 32 hex digits without hyphens, the key used both for the lookup and for
        // the stored receipt row.
        string azonosito = csomag.Azonosito.ToString("N");
        string lenyomat = OfflineSzallitolevelAtadas.Lenyomat(csomag);

        // Same identifier and same hash is a replay and returns the earlier note id with false.
        // Same identifier with a different hash throws.
        DataRow? korabbiAtvetel = atvetelek.Rows.Find(azonosito);
        if (korabbiAtvetel != null)
        {
            if (korabbiAtvetel.Field<string>("sha256") != lenyomat)
                throw new InvalidOperationException("Az átvételi azonosító már eltérő tartalommal szerepel az adatbázisban.");
            return new SzallitolevelAtveteliEredmeny(korabbiAtvetel.Field<int>("szallitolevel_id"), false);
        }
        // Deleted rows are skipped because reading fields of a deleted DataRow throws. Document
        // numbers are compared trimmed and case-insensitively, only within the same tax core.
        if (atvetelek.AsEnumerable().Any(sor => sor.RowState != DataRowState.Deleted
            && sor.Field<string>("adotorzs") == adotorzs
            && Egyezik(sor.Field<string>("bizonylatszam"), csomag.Bizonylatszam)))
            throw new InvalidOperationException("Ez a bizonylatszám már szerepel a kibocsátó átvett szállítólevelei között.");

        EladasiMunkalapAdatok munkalap = MunkalapUzletiLogika.LetrehozUjEladasiMunkalapAdatokat();
        DataTable tetelek = munkalap.TetelTabla;
        DataTable partnerek;
        try
        {
            munkalap.SzallitolevelMegjegyzes = csomag.Megjegyzes;
            // Cash payment maps to "keszpenz", anything else to "hitel".
            munkalap.UjTetelElviteliRendezes = csomag.KeszpenzzelFizetett ? "keszpenz" : "hitel";
            DataTable leltar = db.Tables["leltar"];
            // Each item is checked against the product table, so any mismatch throws before a
            // partner is looked up or created.
            foreach (OfflineSzallitolevelTetel tetel in csomag.Tetelek)
                HozzaadTetelt(leltar, munkalap, tetel);

            partnerek = db.Tables["partnerek"];
            // A known partner is chosen directly. Otherwise a new domestic buyer is built from the
            // package and PartnerValasztva is passed to the partner registration as its callback.
            DataRow? ismertPartner = PartnerKeresese(partnerek, csomag.Partner);
            if (ismertPartner != null)
            {
                PartnerValasztva(ismertPartner.Field<int>("sorszam"));
            }
            else
            {
                UjPartnerAdatok ujPartner = new()
                {
                    Nev = csomag.Partner.Nev,
                    Adoszam = csomag.Partner.Adoszam,
                    Orszag = "HU",
                    Iranyitoszam = csomag.Partner.Iranyitoszam,
                    Varos = csomag.Partner.Varos,
                    Cim = csomag.Partner.Cim,
                    Maganszemely = csomag.Partner.Maganszemely,
                    PartnerTipus = "vevo"
                };
                TorzsRogzitesKezelo.RogzitUjPartnert(db, ujPartner, PartnerValasztva);
            }
            // The note id is read only after the partner path has run Mentes. True marks a newly
            // created note.
            return new SzallitolevelAtveteliEredmeny(munkalap.SzallitolevelId!.Value, true);
        }
        finally { tetelek?.Dispose(); }

        // Messages from the saver are turned into exceptions, so any reported problem aborts the
        // whole receipt.
        void Mentes()
        {
            SzallitolevelMentesKezelo.MentiUjSzallitolevelet(db, munkalap
                , new SzallitolevelMentesCallbackok
                {
                    UzenetMegjelenitese = (uzenet, _, _) => throw new InvalidOperationException(uzenet),
                    HibaUtaniFrissites = () => { },
                    AdatbazisMentese = () =>
                    {
                        // The receipt row is built inside the database-save step, so it links the
                        // identifier and hash to the id of the note just saved.
                        DataRow atvetel = atvetelek.NewRow();
                        atvetel["azonosito"] = azonosito;
                        atvetel["hatokor"] = hatokor;
                        atvetel["adotorzs"] = adotorzs;
                        atvetel["bizonylatszam"] = csomag.Bizonylatszam;
                        atvetel["sha256"] = lenyomat;
                        atvetel["szallitolevel_id"] = munkalap.SzallitolevelId!.Value;
                        // The row is added before mentes so both are persisted together. On any
                        // failure it is removed and the exception is rethrown.
                        try
                        {
                            atvetelek.Rows.Add(atvetel);
                            mentes();
                        }
                        catch
                        {
                            DataRowAllapotKezelo.EltavolitMuveletSor(atvetel);
                            throw;
                        }
                    }
                }, new(csomag.Bizonylatszam, csomag.Kelt.DateTime));
        }

        // partnerek is assigned before either partner path can reach this. If any item has reverse
        // VAT, the chosen partner must pass the domestic reverse-VAT buyer check.
        void PartnerValasztva(int partnerId)
        {
            if (csomag.Tetelek.Any(t => t.ForditottAfa)
                && !AfaJellegKezelo.ErvenyesBelfoldiForditottAfaVevo(partnerek.Rows.Find(partnerId), out string hiba))
                throw new InvalidOperationException(hiba);
            munkalap.PartnerId = partnerId;
            munkalap.UjSzallitolevelJovahagyottPartnerId = partnerId;
            Mentes();
        }
    }

    /// <summary>
    /// The product must exist and not be marked inactive (null counts as active). It must also
    /// match the package item in stock handling, trimmed unit (case-sensitive), a parsable VAT rate
    /// equal to the package's, and reverse VAT (null counts as false).
    /// </summary>
    private static void HozzaadTetelt(DataTable leltar, EladasiMunkalapAdatok munkalap, OfflineSzallitolevelTetel tetel)
    {
        DataRow? termek = leltar.Rows.Find(tetel.TermekId);
        if (termek == null || termek.Field<bool?>("aktiv") == false
            || TermekKeszletkezelesKezelo.Keszletkezelt(termek) != tetel.Keszletkezelt
            || !string.Equals(termek.Field<string>("me")?.Trim(), tetel.Mertekegyseg, StringComparison.Ordinal)
            || !AfaKezelo.TryTermekAfaKulcs(termek.Field<string>("afa"), out decimal afa)
            || afa != tetel.AfaSzazalek || termek.Field<bool?>("fad").GetValueOrDefault() != tetel.ForditottAfa)
            throw new InvalidOperationException($"A(z) „{tetel.Megnevezes}” ({tetel.TermekId}) nincs az aktív terméktörzsben, vagy eltér a mértékegysége, az áfája vagy a készletkezelése.");

        DataRow ujSor = munkalap.TetelTabla.NewRow();
        ujSor["sorsz"] = tetel.TermekId;
        ujSor["nev"] = tetel.Megnevezes;
        ujSor["mennyiség"] = tetel.Mennyiseg;
        ujSor["afa_szazalek"] = tetel.AfaSzazalek;
        ujSor["forditott_afa"] = tetel.ForditottAfa;
        ujSor["me"] = tetel.Mertekegyseg;
        // The original and current gross unit prices both start from the package price.
        ujSor["eredeti_brutto_egysegar"] = tetel.BruttoEgysegar;
        ujSor["BRUTTO"] = tetel.BruttoEgysegar;
        munkalap.TetelTabla.Rows.Add(ujSor);
    }

    private static DataRow? PartnerKeresese(DataTable partnerek, OfflineSzallitolevelPartner forras)
    {
        string adoszam = PartnerAdoszamKezelo.MagyarTorzsszam(forras.Adoszam);
        // A private person must have no tax number. A company must yield a non-empty Hungarian tax
        // core.
        if (forras.Maganszemely ? !string.IsNullOrWhiteSpace(forras.Adoszam) : adoszam.Length == 0)
            throw new InvalidOperationException("A(z) „" + forras.Nev + "” partner adószáma vagy vevőtípusa nem egyértelmű.");
        DataRow[] sorok = partnerek.AsEnumerable().Where(
            sor => sor.RowState != DataRowState.Deleted).ToArray();
        // A full address needs a four-ASCII-digit postcode such as "1051" plus a non-blank city
        // and street address.
        bool teljesCim = forras.Iranyitoszam is { Length: 4 } irsz && irsz.All(char.IsAsciiDigit)
            && !string.IsNullOrWhiteSpace(forras.Varos) && !string.IsNullOrWhiteSpace(forras.Cim);
        // Private persons match on name and full address, and only when the package address is
        // full. Companies match by comparing tax numbers.
        DataRow[] egyezok = forras.Maganszemely
            ? sorok.Where(sor => teljesCim && sor.Field<bool?>("maganszemely") == true
                && Egyezik(sor.Field<string>("nev"), forras.Nev)
                && Egyezik(sor.Field<string>("irsz"), forras.Iranyitoszam)
                && Egyezik(sor.Field<string>("varos"), forras.Varos)
                && Egyezik(sor.Field<string>("cim"), forras.Cim)).ToArray()
            : sorok.Where(sor => PartnerAdoszamKezelo.UgyanazAMagyarAdozo(
                sor.Field<string>("adoszam"), forras.Adoszam)).ToArray();
        // A match is used only if it is unique, not inactive, has the same private flag, is not of
        // type "koltseg" and passes the domestic check.
        if (egyezok.Length == 1 && egyezok[0].Field<bool?>("aktiv") != false
            && egyezok[0].Field<bool?>("maganszemely").GetValueOrDefault() == forras.Maganszemely
            && PartnerTipusKezelo.Olvas(egyezok[0]) != "koltseg"
            && BelfoldiPartner(egyezok[0], forras.Maganszemely))
            return egyezok[0];
        // A new partner is allowed only with no match, a full address, a private buyer or a tax
        // number with 11 digits (e.g. "12345678-2-42"), and no existing row with the same name.
        if (egyezok.Length == 0 && teljesCim && (forras.Maganszemely
            || forras.Adoszam.Count(char.IsAsciiDigit) == 11)
            && !sorok.Any(sor => Egyezik(sor.Field<string>("nev"), forras.Nev)))
            return null;
        // Every other case throws, including several matches and a single match that fails the
        // checks above.
        throw new InvalidOperationException("A(z) „" + forras.Nev + "” partner nem köthető egyértelműen. "
            + "Ellenőrizd a partner adatait a LELTÁRban, majd ismételd meg az átvételt.");
    }

    /// <summary>
    /// The country must be blank, Hungarian or "Hungary". A private person must have no tax number,
    /// and a company's tax number may contain only digits, spaces and hyphens.
    /// </summary>
    private static bool BelfoldiPartner(DataRow partner, bool maganszemely)
    {
        string orszag = partner.Field<string>("orszag")!;
        string adoszam = partner.Field<string>("adoszam")!;
        return (string.IsNullOrWhiteSpace(orszag) || AfaJellegKezelo.MagyarOrszag(orszag) || Egyezik(orszag, "Hungary"))
            && (maganszemely ? string.IsNullOrWhiteSpace(adoszam)
                : adoszam.All(jel => char.IsAsciiDigit(jel) || jel is ' ' or '-'));
    }

    /// <summary>
    /// Values are compared trimmed and case-insensitively, and two nulls count as equal.
    /// </summary>
    private static bool Egyezik(string? bal, string? jobb)
        => string.Equals(bal?.Trim(), jobb?.Trim(), StringComparison.OrdinalIgnoreCase);
}
