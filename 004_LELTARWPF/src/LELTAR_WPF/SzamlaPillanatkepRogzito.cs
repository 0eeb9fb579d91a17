/*
 * Copies invoice header values onto the header row at closing and converts invoice snapshots to
 * and from JSON. Rogzit takes the header's date as the performance date and gets the payment
 * deadline from SzamlaFizetesiHataridoSzabaly. It stamps the snapshot time and a source marker,
 * has BizonylatKibocsatoPillanatkep write the issuer fields, then copies the customer fields from
 * the customer row. Reads are lenient: a missing column or a DB null gives an empty string or a
 * default. Writes are strict: every target column must exist in the header table.
 * SzamlaPillanatkepSzerializalo uses camelCase property names and compact JSON.
 */
using System;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LELTAR_WPF;

public sealed record SzamlaTetelPillanatkep(
    int Sorszam,
    string Megnevezes,
    decimal Mennyiseg,
    string MennyisegiEgyseg,
    decimal NettoEgysegar,
    decimal AfaKulcs,
    decimal NettoErtek,
    decimal AfaErtek,
    decimal BruttoErtek,
    DateTime? TetelTeljesitesiDatuma);

public sealed record SzamlaOsszesitesPillanatkep(
    decimal NettoOsszesen,
    decimal AfaOsszesen,
    decimal BruttoOsszesen);

/// <summary>
/// A számla lezárásakor rögzíti a fejlécen a vevő-, kibocsátó- és fizetési adatokat.
/// </summary>
internal static class SzamlaPillanatkepRogzito
{
    /// <summary>
    /// Written into pillanatkep_forras to mark that Rogzit captured the values at closing.
    /// </summary>
    internal const string LezaraskorForras = "LEZARASKOR";

    /// <summary>
    /// A számlafejlécre írja a teljesítési dátumot, a fizetési határidőt, a kibocsátó és a vevő
    /// adatait. A határidő a számla dátumából és fizetési módjából számított, ha nincs felülírva.
    /// </summary>
    internal static void Rogzit(
        DataRow szamlaFejlec,
        DataRow vevoSor,
        SzamlakibocsatoBeallitasok kibocsato,
        DateTime pillanatkepRogzitve,
        DateTime? felulirtFizetesiHatarido = null)
    {
        // A null header throws ArgumentNullException, but a missing customer row throws
        // InvalidOperationException with a user-facing message. A null issuer settings object is
        // replaced by a default instance instead of failing.
        if (szamlaFejlec == null) throw new ArgumentNullException(nameof(szamlaFejlec));
        if (vevoSor == null) throw new InvalidOperationException("A számlapillanatképhez a vevő törzsadatai szükségesek.");
        kibocsato ??= new SzamlakibocsatoBeallitasok();

        // Only the date part is kept, so a header value of 14:30 on some day becomes midnight of
        // that day. Datum throws if the column is missing or null.
        DateTime teljesitesDatuma = Datum(szamlaFejlec, "datum").Date;
        // A missing or null fizetesi_mod column yields an empty string here rather than an
        // exception.
        string fizetesiMod = Szoveg(szamlaFejlec, "fizetesi_mod");
        DateTime fizetesiHatarido = SzamlaFizetesiHataridoSzabaly.VeglegesHatarido(
            teljesitesDatuma,
            fizetesiMod,
            felulirtFizetesiHatarido);

        // Each write throws if the header table lacks the column. Values already written stay on
        // the row when a later write throws.
        Beallit(szamlaFejlec, "teljesites_datum", teljesitesDatuma);
        Beallit(szamlaFejlec, "fizetesi_hatarido", fizetesiHatarido);
        Beallit(szamlaFejlec, "pillanatkep_rogzitve", pillanatkepRogzitve);
        Beallit(szamlaFejlec, "pillanatkep_forras", LezaraskorForras);

        BizonylatKibocsatoPillanatkep.Rogzit(szamlaFejlec, kibocsato);
        // Customer text is trimmed and empty values are stored as DBNull. maganszemely falls back
        // to false when the column is missing or null.
        BeallitSzoveget(szamlaFejlec, "vevo_nev", Szoveg(vevoSor, "nev"));
        Beallit(szamlaFejlec, "vevo_maganszemely", BoolErtek(vevoSor, "maganszemely", false));
        BeallitSzoveget(szamlaFejlec, "vevo_adoszam", Szoveg(vevoSor, "adoszam"));
        BeallitSzoveget(szamlaFejlec, "vevo_afa_csoport_adoszam", Szoveg(vevoSor, "afa_csoport_adoszam"));
        BeallitSzoveget(szamlaFejlec, "vevo_eu_adoszam", Szoveg(vevoSor, "eu_adoszam"));
        BeallitSzoveget(szamlaFejlec, "vevo_orszag", Szoveg(vevoSor, "orszag"));
        BeallitSzoveget(szamlaFejlec, "vevo_iranyitoszam", Szoveg(vevoSor, "irsz"));
        BeallitSzoveget(szamlaFejlec, "vevo_varos", Szoveg(vevoSor, "varos"));
        BeallitSzoveget(szamlaFejlec, "vevo_cim", Szoveg(vevoSor, "cim"));
        BeallitSzoveget(szamlaFejlec, "vevo_email", Szoveg(vevoSor, "email"));
    }

    private static DateTime Datum(DataRow sor, string oszlopNev)
    {
        EllenorizOszlopot(sor, oszlopNev);
        if (sor.IsNull(oszlopNev)) throw new InvalidOperationException($"A számlapillanatképhez hiányzik a(z) {oszlopNev} adat.");
        return Convert.ToDateTime(sor[oszlopNev]);
    }

    private static string Szoveg(DataRow sor, string oszlopNev)
    {
        // A missing row, table or column, or a DB null, all give an empty string, so optional
        // customer fields never throw.
        if (sor?.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)) return "";
        return (sor[oszlopNev]?.ToString() ?? "").Trim();
    }

    private static bool BoolErtek(DataRow sor, string oszlopNev, bool alapertelmezett)
    {
        if (sor?.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)) return alapertelmezett;
        return Convert.ToBoolean(sor[oszlopNev]);
    }

    private static void BeallitSzoveget(DataRow sor, string oszlopNev, string ertek)
    {
        string tisztitott = (ertek ?? "").Trim();
        // Whitespace-only input is stored as DBNull, not as an empty string.
        Beallit(sor, oszlopNev, tisztitott.Length == 0 ? DBNull.Value : tisztitott);
    }

    private static void Beallit(DataRow sor, string oszlopNev, object ertek)
    {
        EllenorizOszlopot(sor, oszlopNev);
        // A null value is stored as DBNull.Value.
        sor[oszlopNev] = ertek ?? DBNull.Value;
    }

    private static void EllenorizOszlopot(DataRow sor, string oszlopNev)
    {
        if (sor?.Table == null || !sor.Table.Columns.Contains(oszlopNev))
            throw new InvalidOperationException($"A számlapillanatkép-sémából hiányzik a(z) {oszlopNev} oszlop.");
    }
}

public static class SzamlaPillanatkepSzerializalo
{
    /// <summary>
    /// Shared by both directions: names are written in camelCase and matched case-insensitively on
    /// read, so differently cased input still binds.
    /// </summary>
    private static readonly JsonSerializerOptions Beallitasok = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public static string Szerializal(SzamlaPillanatkep pillanatkep)
    {
        ArgumentNullException.ThrowIfNull(pillanatkep);
        return JsonSerializer.Serialize(pillanatkep, Beallitasok);
    }

    public static SzamlaPillanatkep Deszerializal(string json)
    {
        // Null, empty and whitespace-only input all throw ArgumentException before parsing.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("A számlapillanatkép JSON-ja nem lehet üres.", nameof(json));
        }

        // Deserialize returns null for the JSON literal null. That case becomes a JsonException,
        // so callers never receive null.
        return JsonSerializer.Deserialize<SzamlaPillanatkep>(json, Beallitasok)
               ?? throw new JsonException("A számlapillanatkép nem állítható helyre a JSON-adatból.");
    }
}
