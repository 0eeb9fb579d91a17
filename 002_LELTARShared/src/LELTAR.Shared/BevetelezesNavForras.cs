using System;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LELTAR.Shared;

/// <summary xml:lang="hu">
/// <para>Bevételezési sorhoz tartozó NAV-tétel forrása.</para>
/// <para>
/// A munkalap <c>nav_forras_adat</c> oszlopában JSON-ként tárolódik.
/// </para>
/// </summary>
/// <param name="Kulcs">A forrás kulcsa.</param>
/// <param name="TermekId">A termék azonosítója.</param>
/// <param name="Nev">Megnevezés.</param>
/// <param name="Me">Mértékegység.</param>
/// <param name="Mennyiseg">Mennyiség.</param>
/// <param name="NettoEgysegar">Nettó egységár.</param>
/// <param name="Afa">Áfa-kulcs.</param>
public sealed record BevetelezesNavForras(
    string Kulcs,
    int TermekId,
    string Nev,
    string Me,
    decimal Mennyiseg,
    decimal NettoEgysegar,
    decimal Afa,
    bool Fad,
    decimal Netto,
    decimal AfaOsszeg,
    decimal Brutto)
{
    /// <summary>Munkalap-oszlop, ahova a forrás JSON-ban kerül.</summary>
    public const string MunkalapOszlop = "nav_forras_adat";
    /// <summary>A NAV-tétel pillanatkép oszlopának neve.</summary>
    public const string PillanatkepOszlop = "nav_tetel_forras";

    /// <summary>A tétel csomag-adatai.</summary>
    public BevetelezesCsomagAdatok Csomag { get; init; }

    /// <summary>
    /// Hivatalos NAV-név; ha nincs megadva, nem kerül a JSON-ba.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NavNev { get; init; }

    /// <summary>
    /// Igaz, ha a termék ehhez a sorhoz jött létre; hamis értéknél nem kerül a JSON-ba.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EhhezASorhozLetrehozottTermek { get; init; }

    /// <summary>
    /// <para>A sorhoz hozzáadott kódkötések.</para>
    /// <para>Nem része az <see cref="Egyezik"/> vizsgálatnak.</para>
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public KodKotes? HozzaadottKodok { get; init; }

    /// <summary>
    /// <para>Egy cikkszám kötése: azonosító, kód és forrás.</para>
    /// </summary>
    public sealed record CikkszamKotes(int Id, string Kod, int ForrasId, bool KorabbanForrasNelkul);

    /// <summary>
    /// <para>A hozzáadott cikkszám- és vonalkód-kötések.</para>
    /// </summary>
    public sealed record KodKotes(CikkszamKotes[] Cikkszamok, string[] Vonalkodok);

    /// <summary>A forrás <see cref="Kulcs"/>-a és csomag-adatai.</summary>
    public sealed record Metaadat(string Kulcs, BevetelezesCsomagAdatok Csomag)
    {
        /// <summary>
        /// Hivatalos NAV-név; ha nincs megadva, nem kerül a JSON-ba.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? NavNev { get; init; }
    }

    /// <summary>A forrás <see cref="Metaadat"/> JSON-ja.</summary>
    public string MetaadatJson() => JsonSerializer.Serialize(
            new Metaadat(Kulcs, Csomag) { NavNev = NavNev });

    /// <summary>JSON → <see cref="Metaadat"/>; érvénytelen JSON esetén <c>null</c>.</summary>
    public static Metaadat? OlvasMetaadat(string json)
    {
        // Only malformed JSON is caught. The JSON literal null also yields null.
        try { return JsonSerializer.Deserialize<Metaadat>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>Létrehozza a forrás oszlopát, ha a táblából hiányzik.</summary>
    public static void BiztositOszlop(DataTable tabla)
    {
        if (!tabla.Columns.Contains(MunkalapOszlop))
            tabla.Columns.Add(MunkalapOszlop, typeof(string));
    }

    /// <summary>Beírja a forrást JSON-ként a sorba; <c>null</c> esetén üresre állítja.</summary>
    public static void Ir(DataRow sor, BevetelezesNavForras? forras)
    {
        // Assigning to a missing column would throw, so the column is created first.
        BiztositOszlop(sor.Table);
        // Null is written as DBNull, so Olvas treats the cell as empty and returns null.
        sor[MunkalapOszlop] = forras is null ? DBNull.Value : (object)JsonSerializer.Serialize(forras);
    }

    /// <summary>
    /// <para>A sor tárolt forrásának olvasása. Alapértelmezés szerint a <see cref="DataRowVersion.Proposed"/>
    /// verziót olvassa, ha van ilyen, különben a <see cref="DataRowVersion.Current"/>-et; törölt sornál,
    /// hiányzó oszlopnál vagy érvénytelen JSON-nál <c>null</c>.</para>
    /// </summary>
    public static BevetelezesNavForras? Olvas(
        DataRow? sor,
        DataRowVersion verzio = DataRowVersion.Default)
    {
        // Without the column the row has no stored source, so null is returned instead of an
        // indexer exception.
        if (sor is null || sor.Table?.Columns.Contains(MunkalapOszlop) != true) return null;
        if (verzio == DataRowVersion.Default)
        {
            // Reading the Current version of a deleted row throws, so the default path returns
            // null here. An explicitly passed version skips this check, so Original can still be
            // read from a deleted row.
            if (sor.RowState == DataRowState.Deleted) return null;
            // Proposed exists only while the row is being edited, so an unfinished edit takes
            // precedence over the committed value.
            verzio = sor.HasVersion(DataRowVersion.Proposed)
                         ? DataRowVersion.Proposed
                         : DataRowVersion.Current;
        }
        // The requested version may not exist, for example Original on a newly added row, and
        // reading it would throw.
        if (!sor.HasVersion(verzio) || sor.IsNull(sor.Table.Columns[MunkalapOszlop], verzio)) return null;
        try { return JsonSerializer.Deserialize<BevetelezesNavForras>((string)sor[MunkalapOszlop, verzio]); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A sor tárolt forrása, ha a sor csomag-adataival és az <see cref="Egyezik"/> szerinti értékeivel
    /// egyezik; különben <c>null</c>.
    /// </summary>
    public static BevetelezesNavForras? Ervenyes(DataRow sor)
    {
        var forras = Olvas(sor);
        if (forras is null) return null;
        // Convert.ToInt32 and Convert.ToDecimal throw on DBNull, so these columns must be filled.
        // The unit is not checked: DBNull converts to an empty string and is compared as such.
        if (sor.IsNull("termek_id") ||
            sor.IsNull("Mennyiség") ||
            sor.IsNull("Nettó beszerzési ár") ||
            sor.IsNull("Áfa") ||
            sor.IsNull("FAD")) return null;

        // A change in packaging data alone invalidates the stored source, even if every compared
        // value is still the same.
        if (forras.Csomag != BevetelezesCsomagAdatok.Olvas(sor)) return null;
        // Besides matching the row, Egyezik also requires the source to be internally consistent.
        // Netto 1000 + AfaOsszeg 270 must give Brutto 1270. When Fad is set, AfaOsszeg must be 0.
        // A zero quantity or a blank key is always rejected.
        return forras.Egyezik(
            Convert.ToInt32(sor["termek_id"]),
            Convert.ToString(sor["Mértékegység"])!,
            Convert.ToDecimal(sor["Mennyiség"]),
            Convert.ToDecimal(sor["Nettó beszerzési ár"]),
            Convert.ToDecimal(sor["Áfa"]),
            Convert.ToBoolean(sor["FAD"]))
            ? forras
            : null;
    }

    /// <summary>Igaz, ha a termék, a mértékegység, a mennyiség, az egységár, az áfa és a FAD egyezik,
    /// és a forrás összegei is rendben vannak.</summary>
    public bool Egyezik(int termekId, string me, decimal mennyiseg, decimal nettoEgysegar, decimal afa, bool fad)
        => TermekId == termekId &&
           string.Equals(Me, me, StringComparison.Ordinal) &&
           Mennyiseg == mennyiseg &&
           NettoEgysegar == nettoEgysegar &&
           Afa == afa &&
           Fad == fad &&
           Mennyiseg != 0 &&
           !string.IsNullOrWhiteSpace(Kulcs) &&
           Netto + AfaOsszeg == Brutto &&
           (!Fad || AfaOsszeg == 0);

    /// <summary>
    /// <para>Azonos kulcs és termék esetén átveszi az előző forrás <see cref="EhhezASorhozLetrehozottTermek"/>
    /// és <see cref="HozzaadottKodok"/> értékét; különben változatlanul adja vissza a példányt.</para>
    /// </summary>
    public BevetelezesNavForras MegorziKotesEredetet(BevetelezesNavForras? elozo)
        => elozo is not null && elozo.Kulcs == Kulcs && elozo.TermekId == TermekId
            ? this with
            {
                EhhezASorhozLetrehozottTermek = elozo.EhhezASorhozLetrehozottTermek,
                HozzaadottKodok = elozo.HozzaadottKodok
            }
            : this;
}
