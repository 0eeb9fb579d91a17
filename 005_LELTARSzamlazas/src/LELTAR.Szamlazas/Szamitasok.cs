/*
 * Static helpers for invoice arithmetic, formatting and validation. SzamitasiPontossag sets the
 * decimal places: 3 for quantities, 4 for unit prices and ratios, 2 for money amounts. It rounds
 * midpoints away from zero, and the line and package conversions pass every derived value through
 * it. CsomagBontas and Csomagolas convert between package rows and piece rows in opposite
 * directions. SzamitasiLanc derives net, VAT and gross line values, and FizetesiSzabalyok rounds
 * the payable total to the unit of the payment mode. PenzugyiSzabalyok and MagyarOsszegSzoveg turn
 * amounts into space-grouped digits or Hungarian words. The only shared state is a read-only
 * display culture, built once.
 */
using System.Globalization;
using System.Numerics;

namespace LELTAR.Szamlazas;

public static class CsomagBontas
{
    /// <summary>
    /// Finds how many pieces per package a package row needs so that it reproduces a given piece
    /// row exactly. For example, 2 packages at 1000 and 24 pieces at 83.3333 give a ratio of 12,
    /// and Szamol then yields 24 and 83.3333, so the result is 12. A piece price of 83.33 would not
    /// match, so the result would be null.
    /// </summary>
    public static int? EgyezoDarabCsomagonkent(decimal csomagok, decimal nettoCsomagar, decimal darabok, decimal nettoDarabar)
    {
        // Because these inputs are rejected here, the exceptions in Szamol cannot fire on the call
        // below.
        if (csomagok <= 0 || darabok <= csomagok || nettoCsomagar <= 0 || nettoDarabar <= 0)
        {
            return null;
        }

        var egyutthato = darabok / csomagok;
        // The truncation test rejects fractional ratios such as 30 / 4 = 7.5. The upper bound
        // keeps the int cast on the next line from overflowing.
        if (egyutthato <= 1 || egyutthato > int.MaxValue || decimal.Truncate(egyutthato) != egyutthato)
        {
            return null;
        }

        var darabCsomagonkent = (int)egyutthato;
        // A javasolt együtthatóval előállított ár és mennyiség 3/4 tizedes pontossággal
        // vissza kell egyeznie az eredeti bontású darabsor mennyiségével és egységárával.
        var szamitott = Szamol(csomagok, nettoCsomagar, darabCsomagonkent);
        // Decimal equality ignores scale, so a computed 24.000 matches a given 24.
        return szamitott.Mennyiseg == darabok && szamitott.Egysegar == nettoDarabar ? darabCsomagonkent : null;
    }

    /// <summary>
    /// Converts a package row to a piece row by multiplying the quantity and dividing the price,
    /// each rounded to its own precision. A zero price is allowed, but a negative price or a
    /// non-positive count throws.
    /// </summary>
    public static (decimal Mennyiseg, decimal Egysegar) Szamol(decimal csomagok, decimal nettoCsomagar, int darabCsomagonkent)
    {
        if (csomagok <= 0) throw new ArgumentOutOfRangeException(nameof(csomagok));
        if (nettoCsomagar < 0) throw new ArgumentOutOfRangeException(nameof(nettoCsomagar));
        if (darabCsomagonkent <= 0) throw new ArgumentOutOfRangeException(nameof(darabCsomagonkent));

        return (
            SzamitasiPontossag.Mennyiseg(csomagok * darabCsomagonkent),
            SzamitasiPontossag.Egysegar(nettoCsomagar / darabCsomagonkent));
    }
}

public static class Csomagolas
{
    /// <summary>
    /// Does the reverse of CsomagBontas.Szamol: the piece quantity is divided and the piece price
    /// multiplied. For example, 10 pieces at 6 per package give 1.6667 packages, stored as 1.667,
    /// at six times the piece price.
    /// </summary>
    public static (decimal Mennyiseg, decimal Egysegar) Szamol(
        decimal darabok,
        decimal nettoDarabar,
        int darabCsomagonkent)
    {
        if (darabok <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(darabok));
        }

        if (nettoDarabar < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nettoDarabar));
        }

        if (darabCsomagonkent <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(darabCsomagonkent));
        }

        var mennyiseg = SzamitasiPontossag.Mennyiseg(darabok / darabCsomagonkent);
        // A tiny ratio can round to zero at 3 decimals, for example 1 piece at 5000 per package
        // gives 0.0002, which becomes 0.000. Such a result is rejected rather than stored as a
        // zero-quantity row.
        if (mennyiseg <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(darabCsomagonkent),
                "A csomagmennyiség a tárolási pontossággal nem lehet nulla.");
        }

        return (mennyiseg, SzamitasiPontossag.Egysegar(nettoDarabar * darabCsomagonkent));
    }
}

/// <summary>
/// Fizetési módhoz kötött számlaszintű kerekítési szabályok.
/// </summary>
/// <remarks>
/// Készpénz esetén a fizetendő összeget 5 forintra, bankkártya és átutalás
/// esetén egész forintra kell kerekíteni.
/// </remarks>
public static class FizetesiSzabalyok
{
    /// <summary>
    /// Payment-mode codes; every comparison against them in this class ignores case.
    /// </summary>
    public const string Keszpenz = "keszpenz";
    public const string Bankkartya = "bankkartya";
    public const string Atutalas = "atutalas";
    public const string FizetendoOsszegFormatum = PenzugyiSzabalyok.MegjelenitesiFormatum;

    /// <summary>
    /// Returns 5 for cash and 1 for card or transfer. Any other value, including null, throws
    /// ArgumentException.
    /// </summary>
    public static decimal KerekitesiEgyseg(string fizetesiMod)
    {
        if (string.Equals(fizetesiMod, Keszpenz, StringComparison.OrdinalIgnoreCase))
        {
            return 5m;
        }

        if (string.Equals(fizetesiMod, Bankkartya, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fizetesiMod, Atutalas, StringComparison.OrdinalIgnoreCase))
        {
            return 1m;
        }

        throw new ArgumentException($"Ismeretlen fizetési mód: {fizetesiMod}", nameof(fizetesiMod));
    }

    /// <summary>
    /// A számla fizetendő összege a fizetési módhoz tartozó kerekítési egységre kerekítve.
    /// </summary>
    public static decimal KiszamitFizetendoOsszeget(decimal bizonylatiOsszeg, string fizetesiMod)
    {
        // Rounds to the nearest multiple of the unit by dividing, rounding to a whole number with
        // midpoints away from zero, and multiplying back. For cash, 1232.5 gives 246.5, then 247,
        // then 1235, while 1232.4 ends at 1230. For card, 1232.5 gives 1233.
        var egyseg = KerekitesiEgyseg(fizetesiMod);
        return Math.Round(
                bizonylatiOsszeg / egyseg,
                0,
                MidpointRounding.AwayFromZero) * egyseg;
    }

    /// <summary>
    /// Módosító számla esetén a módosított bruttó összeg kerekített fizetendő
    /// összegéből vonja le a korábban fizetett összeget.
    /// </summary>
    public static decimal KiszamitKorrekcioFizetendoOsszeget(
        decimal modositottTeljesBrutto,
        decimal korabbanFizetettOsszeg,
        string fizetesiMod)
    {
        var modositottFizetendo = KiszamitFizetendoOsszeget(modositottTeljesBrutto, fizetesiMod);
        // Only the new total is rounded; the earlier payment is subtracted as given, so the result
        // is negative when the amount was lowered.
        return modositottFizetendo - korabbanFizetettOsszeg;
    }

    public static string FormazFizetendoOsszeget(decimal fizetendoOsszeg) =>
        PenzugyiSzabalyok.FormazMegjelenitesre(fizetendoOsszeg);

    /// <summary>
    /// Keeps the decimal symbols of the given provider but forces plain-space grouping.
    /// </summary>
    public static string FormazFizetendoOsszeget(decimal fizetendoOsszeg, IFormatProvider formatProvider) =>
        fizetendoOsszeg.ToString(
            FizetendoOsszegFormatum,
            PenzugyiSzabalyok.SzokozosCsoportositastHasznaloFormatum(formatProvider));

    public static string FizetesiModFelirat(string fizetesiMod)
    {
        if (string.Equals(fizetesiMod, Keszpenz, StringComparison.OrdinalIgnoreCase))
        {
            return "Készpénz";
        }

        if (string.Equals(fizetesiMod, Bankkartya, StringComparison.OrdinalIgnoreCase))
        {
            return "Bankkártya";
        }

        if (string.Equals(fizetesiMod, Atutalas, StringComparison.OrdinalIgnoreCase))
        {
            return "Átutalás";
        }

        // An unknown code is shown as it stands, and null becomes an empty string.
        return fizetesiMod ?? "";
    }
}

public static class MagyarOsszegSzoveg
{
    /// <summary>
    /// Spells the absolute value in Hungarian by splitting its invariant text at the point.
    /// Trailing zeros are trimmed from the fraction, which is then spelled as an integer followed
    /// by a unit word chosen by digit count. A leading "mínusz" is added for negatives. For
    /// example, 12.50 becomes "tizenkettő egész öt tized forint", and 0.05 becomes "nulla egész öt
    /// század forint".
    /// </summary>
    public static string Formaz(decimal osszeg)
    {
        var parts = Math
            .Abs(osszeg)
            .ToString(CultureInfo.InvariantCulture)
            .Split('.');
        var szoveg = Egesz(
            BigInteger.Parse(parts[0], CultureInfo.InvariantCulture));
        var tortResz = parts.Length > 1 ? parts[1].TrimEnd('0') : string.Empty;
        if (tortResz.Length > 0)
        {
            szoveg += $" egész {Egesz(BigInteger.Parse(tortResz, CultureInfo.InvariantCulture))} {Tortek[tortResz.Length]}";
        }

        return (osszeg < 0 ? "mínusz " : string.Empty) + szoveg + " forint";
    }

    /// <summary>
    /// Splits the number into three-digit groups from the lowest, spells each non-zero group and
    /// appends its magnitude word, skipping zero groups. Hyphens join groups only above 2000: 4573
    /// gives "négyezer-ötszázhetvenhárom", 1500 gives "ezerötszáz", and 2500 gives
    /// "kétezer-ötszáz".
    /// </summary>
    private static string Egesz(
        BigInteger szam)
    {
        if (szam.IsZero)
        {
            return "nulla";
        }

        var kotojelNelkul = szam <= 2000;
        var reszek = new List<string>();
        var helyiertek = 0;
        while (szam > 0)
        {
            var harom = (int)(szam % 1000);
            if (harom != 0)
            {
                var csoportSzoveg = HaromJegy(harom);
                if (helyiertek > 0)
                {
                    // Only an exact one thousand drops the "egy", so 1000 reads "ezer", while one
                    // million stays "egymillió".
                    if (harom == 1 && helyiertek == 1)
                    {
                        csoportSzoveg = string.Empty;
                    }
                    else
                    {
                        // Before a magnitude word "kettő" becomes "két", so 2000 reads "kétezer"
                        // and 22000 reads "huszonkétezer".
                        if (csoportSzoveg.EndsWith("kettő", StringComparison.Ordinal))
                        {
                            csoportSzoveg = csoportSzoveg[..^5] + "két";
                        }
                    }

                    csoportSzoveg += Nagysagrendek[helyiertek];
                }

                reszek.Insert(0, csoportSzoveg);
            }

            szam /= 1000;
            helyiertek++;
        }

        return string.Join(kotojelNelkul ? "" : "-", reszek);
    }

    /// <summary>
    /// Spells 1 to 999. Tens of 10 and 20 switch to the stems "tizen" and "huszon" when a unit
    /// digit follows. For example, 215 gives "kétszáztizenöt" and 120 gives "százhúsz". A hundreds
    /// digit of 1 or 2 is spelled "száz" or "kétszáz" instead of being built from Egyesek.
    /// </summary>
    private static string HaromJegy(
        int szam)
    {
        var szazas = szam / 100;
        var ket = szam % 100;
        var tizes = ket / 10;
        var egyes = ket % 10;
        var szaz = szazas switch
        {
            0 => string.Empty,
            1 => "száz",
            2 => "kétszáz",
            _ => Egyesek[szazas] + "száz"
        };
        var tizesek = egyes != 0 && tizes == 1
            ? "tizen"
            : egyes != 0 && tizes == 2
                ? "huszon"
                : Tizesek[tizes];
        return szaz + tizesek + Egyesek[egyes];
    }

    // 2000 felett a számnevek három számjegyenként kötőjellel tagoltak:
    // "négyezer-ötszázhetvenhárom forint".
    private static readonly string[] Egyesek =
    [
        "",
        "egy",
        "kettő",
        "három",
        "négy",
        "öt",
        "hat",
        "hét",
        "nyolc",
        "kilenc"
    ];

    private static readonly string[] Tizesek =
    [
        "",
        "tíz",
        "húsz",
        "harminc",
        "negyven",
        "ötven",
        "hatvan",
        "hetven",
        "nyolcvan",
        "kilencven"
    ];

    /// <summary>
    /// Index is the three-digit group position. Its ten entries reach 10^27, which covers the 29
    /// integer digits a decimal can have.
    /// </summary>
    private static readonly string[] Nagysagrendek =
    [
        "",
        "ezer",
        "millió",
        "milliárd",
        "billió",
        "billiárd",
        "trillió",
        "trilliárd",
        "kvadrillió",
        "kvadrilliárd"
    ];

    /// <summary>
    /// Index is the count of fraction digits. Its entries run up to 28, decimal's largest scale.
    /// </summary>
    private static readonly string[] Tortek =
    [
        "",
        "tized",
        "század",
        "ezred",
        "tízezred",
        "százezred",
        "milliomod",
        "tízmilliomod",
        "százmilliomod",
        "milliárdod",
        "tízmilliárdod",
        "százmilliárdod",
        "billiomod",
        "tízbilliomod",
        "százbilliomod",
        "billiárdod",
        "tízbilliárdod",
        "százbilliárdod",
        "trilliomod",
        "tíztrilliomod",
        "száztrilliomod",
        "trilliárdod",
        "tíztrilliárdod",
        "száztrilliárdod",
        "kvadrilliomod",
        "tízkvadrilliomod",
        "százkvadrilliomod",
        "kvadrilliárdod",
        "tízkvadrilliárdod"
    ];
}

public static class PenzugyiSzabalyok
{
    public const int HivatalosTizedesjegyek = 4;
    /// <summary>
    /// Groups thousands and shows only the significant fraction digits, so 1234567.50 prints in the
    /// display culture as "1 234 567,5".
    /// </summary>
    public const string MegjelenitesiFormatum = "#,0.############################";
    public const string MegjelenitesiStringFormatum = "{0:" + MegjelenitesiFormatum + "}";
    public const string MegjelenitesiFtStringFormatum = MegjelenitesiStringFormatum + " Ft";
    public const string MennyisegMegjelenitesiFormatum = "0.############################";
    public const string MennyisegMegjelenitesiStringFormatum = "{0:" + MennyisegMegjelenitesiFormatum + "}";

    private static CultureInfo LetrehozKijelzesiKulturat()
    {
        // The culture from GetCultureInfo is read-only, so it is cloned before its group
        // separators are set to an ordinary space and then sealed again.
        var kultura = (CultureInfo)CultureInfo.GetCultureInfo("hu-HU").Clone();
        kultura.NumberFormat.NumberGroupSeparator = " ";
        kultura.NumberFormat.CurrencyGroupSeparator = " ";
        return CultureInfo.ReadOnly(kultura);
    }

    public static CultureInfo KijelzesiKultura { get; } = LetrehozKijelzesiKulturat();

    /// <summary>
    /// Rounds to 4 places with midpoints away from zero, so 1.23455 becomes 1.2346.
    /// </summary>
    public static decimal HivatalosErtek(decimal ertek) =>
        Math.Round(ertek, HivatalosTizedesjegyek, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Sorösszeg: a mennyiség és az egységár szorzata hivatalos pontosságra kerekítve.
    /// </summary>
    public static decimal HivatalosSorOsszeg(decimal mennyiseg, decimal egysegar) =>
        HivatalosErtek(mennyiseg * egysegar);

    public static string FormazMegjelenitesre(decimal ertek) =>
        ertek.ToString(MegjelenitesiFormatum, KijelzesiKultura);

    public static string FormazKerekitettMegjelenitesre(decimal ertek, int tizedesjegyek) =>
        FormazMegjelenitesre(SzamitasiPontossag.KijelzesiErtek(ertek, tizedesjegyek));

    /// <summary>
    /// Counts the characters after the last decimal separator in the display text, so "1 234,56"
    /// gives 2 and a whole number gives 0.
    /// </summary>
    public static int MegjelenitettTizedesjegyekSzama(decimal ertek)
    {
        var szoveg = FormazMegjelenitesre(ertek);
        var elvalaszto = KijelzesiKultura.NumberFormat.NumberDecimalSeparator;
        var index = szoveg.LastIndexOf(elvalaszto, StringComparison.Ordinal);
        return index >= 0 ? szoveg.Length - index - elvalaszto.Length : 0;
    }

    public static string FormazMegjelenitesre(decimal ertek, IFormatProvider formatProvider) =>
        ertek.ToString(
            MegjelenitesiFormatum,
            SzokozosCsoportositastHasznaloFormatum(formatProvider));

    public static string FormazMennyisegetMegjelenitesre(decimal ertek) =>
        ertek.ToString(MennyisegMegjelenitesiFormatum, KijelzesiKultura);

    public static NumberFormatInfo SzokozosCsoportositastHasznaloFormatum(
        IFormatProvider? formatProvider)
    {
        // A null provider falls back to the display culture. The instance is cloned because the
        // one returned may be read-only.
        var format = (NumberFormatInfo)NumberFormatInfo
            .GetInstance(formatProvider ?? KijelzesiKultura)
            .Clone();
        format.NumberGroupSeparator = " ";
        format.CurrencyGroupSeparator = " ";
        return NumberFormatInfo.ReadOnly(format);
    }
}

/// <summary>
/// Egy számlasor nettó, áfa és bruttó értéke.
/// </summary>
public readonly struct SorErtekek
{
    public SorErtekek(decimal netto, decimal afa, decimal brutto)
    {
        Netto = netto;
        Afa = afa;
        Brutto = brutto;
    }

    public decimal Netto { get; }
    public decimal Afa { get; }
    public decimal Brutto { get; }
}

public static class SzamitasiLanc
{
    /// <summary>
    /// Bruttó egységárú sor: a bruttó sorösszeg kerekítése után számoljuk vissza
    /// az áfatartalmat és a nettót; fordított áfa esetén az áfa 0.
    /// </summary>
    public static SorErtekek EladasiSor(decimal mennyiseg, decimal bruttoEgysegar, decimal afaSzazalek, bool forditottAfa)
    {
        // For example, 3 at 1270 gross with 27% VAT gives a gross of 3810. The VAT is 3810 * 27 /
        // 127 = 810, so the net is 3000. The net is taken as a difference, so net plus VAT always
        // equals the gross.
        var bruttoVegosszeg = SzamitasiPontossag.Penzosszeg(mennyiseg * bruttoEgysegar);
        if (forditottAfa)
        {
            return new SorErtekek(bruttoVegosszeg, 0m, bruttoVegosszeg);
        }

        var afaOsszeg = SzamitasiPontossag.Penzosszeg(bruttoVegosszeg * afaSzazalek / (100m + afaSzazalek));
        return new SorErtekek(bruttoVegosszeg - afaOsszeg, afaOsszeg, bruttoVegosszeg);
    }

    /// <summary>
    /// Nettó egységárú sor: az áfa a kerekített nettó sorösszeg áfakulcs
    /// szerinti része; fordított áfa esetén 0.
    /// </summary>
    public static SorErtekek BeszerzesiSor(decimal mennyiseg, decimal nettoEgysegar, decimal afaSzazalek, bool forditottAfa)
    {
        var nettoVegosszeg = SzamitasiPontossag.Penzosszeg(mennyiseg * nettoEgysegar);
        if (forditottAfa)
        {
            return new SorErtekek(nettoVegosszeg, 0m, nettoVegosszeg);
        }

        // For example, 3 at 333.333 net gives 999.999, rounded to 1000.00. With 27% the VAT is
        // 270.00 and the gross 1270.00.
        var afaOsszeg = SzamitasiPontossag.Penzosszeg(nettoVegosszeg * afaSzazalek / 100m);
        return new SorErtekek(nettoVegosszeg, afaOsszeg, nettoVegosszeg + afaOsszeg);
    }

    public static decimal EgyszerusitettSorBrutto(decimal mennyiseg, decimal bruttoEgysegar) =>
        SzamitasiPontossag.Penzosszeg(mennyiseg * bruttoEgysegar);

    /// <summary>
    /// The VAT share of a gross amount, for example 27 / 127 = 0.2126.
    /// </summary>
    public static decimal Afatartalom(decimal afaSzazalek) =>
        SzamitasiPontossag.Arany(afaSzazalek / (100m + afaSzazalek));

    public static decimal AfaArany(decimal afaSzazalek) =>
        SzamitasiPontossag.Arany(afaSzazalek / 100m);

    /// <summary>
    /// For example, 1270 gross at 27% gives 1000.0000. With reverse charge the gross price is only
    /// rounded.
    /// </summary>
    public static decimal NettoEgysegar(decimal bruttoEgysegar, decimal afaSzazalek, bool forditottAfa) =>
        forditottAfa
            ? SzamitasiPontossag.Egysegar(bruttoEgysegar)
            : SzamitasiPontossag.Egysegar(bruttoEgysegar / (1m + (afaSzazalek / 100m)));

    /// <summary>
    /// With reverse charge the net price is returned as given, without rounding.
    /// </summary>
    public static decimal BruttoEgysegar(decimal nettoEgysegar, decimal afaSzazalek, bool forditottAfa) =>
        forditottAfa
            ? nettoEgysegar
            : SzamitasiPontossag.Egysegar(nettoEgysegar * (1m + (afaSzazalek / 100m)));
}

public static class SzamitasiPontossag
{
    public const int MennyisegTizedesjegyek = 3;
    public const int EgysegarTizedesjegyek = 4;
    public const int PenzosszegTizedesjegyek = 2;
    public const int AranyTizedesjegyek = 4;

    public static decimal Mennyiseg(decimal nyersEredmeny) =>
        Vegleges(nyersEredmeny, MennyisegTizedesjegyek);

    public static decimal Egysegar(decimal nyersEredmeny) =>
        Vegleges(nyersEredmeny, EgysegarTizedesjegyek);

    public static decimal Penzosszeg(decimal nyersEredmeny) =>
        Vegleges(nyersEredmeny, PenzosszegTizedesjegyek);

    public static decimal Arany(decimal nyersEredmeny) =>
        Vegleges(nyersEredmeny, AranyTizedesjegyek);

    /// <summary>
    /// Rounds to whole forints.
    /// </summary>
    public static decimal SzamlaEllenorzesiEgeszForint(decimal nyersEredmeny) =>
        Vegleges(nyersEredmeny, 0);

    /// <summary>
    /// Megjelenítéshez vagy ellenőrzéshez használt kerekítés a megadott tizedesjegyre.
    /// </summary>
    public static decimal KijelzesiErtek(decimal ertek, int tizedesjegyek)
    {
        // 0 to 28 is the range of decimal scales that Math.Round accepts.
        if (tizedesjegyek is < 0 or > 28)
        {
            throw new ArgumentOutOfRangeException(nameof(tizedesjegyek));
        }

        return Vegleges(ertek, tizedesjegyek);
    }

    private static decimal Vegleges(decimal nyersEredmeny, int tizedesjegyek) =>
        Math.Round(nyersEredmeny, tizedesjegyek, MidpointRounding.AwayFromZero);
}


/// <summary>
/// A számlakategória (normál vagy egyszerűsített) normalizálása és
/// engedélyezése a fizetési mód szerint.
/// </summary>
public static class SzamlaKategoriaSzabalyok
{
    public const string Normal = "NORMAL";
    public const string Egyszerusitett = "SIMPLIFIED";

    /// <summary>
    /// Üres vagy NORMAL érték esetén NORMAL, SIMPLIFIED esetén SIMPLIFIED;
    /// ismeretlen kód változatlanul (levágott szóközökkel) marad.
    /// </summary>
    public static string Normalizal(string kategoria)
    {
        // Null or blank input counts as NORMAL.
        var ertek = (kategoria ?? "").Trim();
        if (ertek.Length == 0 ||
            string.Equals(ertek, Normal, StringComparison.OrdinalIgnoreCase))
        {
            return Normal;
        }

        if (string.Equals(ertek, Egyszerusitett, StringComparison.OrdinalIgnoreCase))
        {
            return Egyszerusitett;
        }

        return ertek;
    }

    /// <summary>
    /// Egyszerűsített számla csak készpénzes vagy bankkártyás fizetésnél engedélyezett.
    /// </summary>
    public static bool EgyszerusitettEngedelyezett(string fizetesiMod) =>
        string.Equals(fizetesiMod, FizetesiSzabalyok.Keszpenz, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(fizetesiMod, FizetesiSzabalyok.Bankkartya, StringComparison.OrdinalIgnoreCase);

    public static bool EgyszerusitettEngedelyezett(
        string fizetesiMod,
        decimal bruttoVegosszeg) =>
        EgyszerusitettEngedelyezett(fizetesiMod);

    public static bool KategoriaEngedelyezett(string kategoria, string fizetesiMod)
    {
        var normalizalt = Normalizal(kategoria);
        // Ordinal comparison is enough here, because Normalizal returns the canonical constants
        // for known codes. Any unrecognised code ends as false.
        if (string.Equals(normalizalt, Normal, StringComparison.Ordinal))
        {
            return true;
        }

        return string.Equals(normalizalt, Egyszerusitett, StringComparison.Ordinal) &&
               EgyszerusitettEngedelyezett(fizetesiMod);
    }

    public static bool KategoriaEngedelyezett(
        string kategoria,
        string fizetesiMod,
        decimal bruttoVegosszeg) =>
        KategoriaEngedelyezett(kategoria, fizetesiMod);
}
