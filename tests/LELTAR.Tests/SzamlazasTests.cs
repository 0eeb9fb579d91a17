/*
 * Tests the invoicing arithmetic: payment rounding by method, line values from gross or net
 * prices, VAT groups and totals, and amounts written out in Hungarian words. Expected values are
 * exact decimals, so each case pins down one rounding rule.
 */
using LELTAR.Szamlazas;

namespace LELTAR.Tests;

public class SzamlazasTests
{
    /// <summary>
    /// Cash rounds to the nearest 5: 1002 → 1000, 1003 → 1005, the tie 1002.5 → 1005, and −1003 →
    /// −1005 symmetrically; card rounds to whole units, so 1002.5 → 1003.
    /// </summary>
    [Theory]
    [InlineData(1002, "keszpenz", 1000)]
    [InlineData(1003, "keszpenz", 1005)]
    [InlineData(1002.5, "keszpenz", 1005)]
    [InlineData(-1003, "keszpenz", -1005)]
    [InlineData(1002.5, "bankkartya", 1003)]
    public void FizetendoOsszeg_a_fizetesi_mod_kerekitesevel(decimal brutto, string mod, decimal vart)
        => Assert.Equal(vart, FizetesiSzabalyok.KiszamitFizetendoOsszeget(brutto, mod));

    [Fact]
    public void Ismeretlen_fizetesi_mod_hiba()
        => Assert.Throws<ArgumentException>(() => FizetesiSzabalyok.KerekitesiEgyseg("csekk"));

    /// <summary>
    /// 2003 rounds in cash to 2005, and subtracting the 1000 already paid gives 1005.
    /// </summary>
    [Fact]
    public void Korrekcio_fizetendo_a_kerekitett_uj_osszeg_es_a_korabban_fizetett_kulonbsege()
        => Assert.Equal(1005m, FizetesiSzabalyok.KiszamitKorrekcioFizetendoOsszeget(2003m, 1000m, FizetesiSzabalyok.Keszpenz));

    /// <summary>
    /// Sale lines round the gross and derive the net from it: 1000 / 1.27 = 787.40 with VAT 212.60;
    /// 1.5 × 333.33 = 499.995 → 500, net 476.19; reverse charge gives zero VAT.
    /// </summary>
    [Theory]
    [InlineData(3, 1270, 27, false, 3000, 810, 3810)]
    [InlineData(1, 1000, 27, false, 787.40, 212.60, 1000)]
    [InlineData(1.5, 333.33, 5, false, 476.19, 23.81, 500)]
    [InlineData(2, 1000, 27, true, 2000, 0, 2000)]
    public void Eladasi_sor_a_kerekitett_bruttobol_szamolja_vissza_az_afat(
        decimal mennyiseg, decimal brutto, decimal afa, bool forditott, decimal vartNetto, decimal vartAfa, decimal vartBrutto)
    {
        SorErtekek sor = SzamitasiLanc.EladasiSor(mennyiseg, brutto, afa, forditott);
        Assert.Equal((vartNetto, vartAfa, vartBrutto), (sor.Netto, sor.Afa, sor.Brutto));
    }

    /// <summary>
    /// Purchase lines round the net: 3 × 333.335 = 1000.005 → 1000.01, VAT 270.0027 → 270, gross
    /// 1270.01.
    /// </summary>
    [Theory]
    [InlineData(3, 333.335, 27, false, 1000.01, 270, 1270.01)]
    [InlineData(2, 1000, 27, true, 2000, 0, 2000)]
    public void Beszerzesi_sor_a_kerekitett_nettora_szamolja_az_afat(
        decimal mennyiseg, decimal netto, decimal afa, bool forditott, decimal vartNetto, decimal vartAfa, decimal vartBrutto)
    {
        SorErtekek sor = SzamitasiLanc.BeszerzesiSor(mennyiseg, netto, afa, forditott);
        Assert.Equal((vartNetto, vartAfa, vartBrutto), (sor.Netto, sor.Afa, sor.Brutto));
    }

    [Fact]
    public void Szamla_afacsoportjai_es_vegosszege_a_sorertekekbol()
    {
        OsszesitendoSor Sor(decimal mennyiseg, decimal brutto, decimal afa, bool forditott = false) =>
            new(afa, forditott, SzamitasiLanc.EladasiSor(mennyiseg, brutto, afa, forditott));

        // At 5%, 2 × 104 = 208 gross gives 198.10 net; at 27%, 1000 + 787.40 = 1787.40 net and 270
        // + 212.60 = 482.60 VAT; the reverse-charge line stays a separate 27% group.
        IReadOnlyList<AfaCsoportOsszesites> csoportok = BizonylatOsszesito.AfaCsoportok(
            [Sor(1, 1270, 27), Sor(2, 104, 5), Sor(1, 1000, 27), Sor(1, 500, 27, forditott: true)]);
        BizonylatVegosszegek vegosszeg = BizonylatOsszesito.Vegosszegek(csoportok);

        Assert.Equal([(5m, false, 198.10m, 9.90m), (27m, false, 1787.40m, 482.60m), (27m, true, 500m, 0m)],
            csoportok.Select(c => (c.AfaSzazalek, c.ForditottAfa, c.Netto, c.Afa)));
        // Totals: 2485.50 + 492.50 = 2978, which cash payment rounds to 2980.
        Assert.Equal((2485.50m, 492.50m, 2978m), (vegosszeg.Netto, vegosszeg.Afa, vegosszeg.Brutto));
        Assert.Equal(2980m, FizetesiSzabalyok.KiszamitFizetendoOsszeget(vegosszeg.Brutto, FizetesiSzabalyok.Keszpenz));
    }

    /// <summary>
    /// Above 2000 a hyphen follows the thousands or millions part (4573, 22222, 1000001), but not
    /// at 1999; fractions read as "egész … tized".
    /// </summary>
    [Theory]
    [InlineData(0, "nulla forint")]
    [InlineData(2, "kettő forint")]
    [InlineData(12, "tizenkettő forint")]
    [InlineData(21, "huszonegy forint")]
    [InlineData(1000, "ezer forint")]
    [InlineData(1999, "ezerkilencszázkilencvenkilenc forint")]
    [InlineData(2000, "kétezer forint")]
    [InlineData(4573, "négyezer-ötszázhetvenhárom forint")]
    [InlineData(22222, "huszonkétezer-kétszázhuszonkettő forint")]
    [InlineData(1000001, "egymillió-egy forint")]
    [InlineData(12.5, "tizenkettő egész öt tized forint")]
    [InlineData(-35, "mínusz harmincöt forint")]
    public void Osszeg_betuvel(decimal osszeg, string vart)
        => Assert.Equal(vart, MagyarOsszegSzoveg.Formaz(osszeg));
}
