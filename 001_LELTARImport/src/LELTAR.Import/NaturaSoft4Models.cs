/*
 * Plain data classes with no behaviour. Each is a flat set of nullable auto-properties with
 * upper-case names, and none has a constructor, validation or references to another class. Because
 * every property is nullable, an absent value stays null rather than becoming 0, an empty string
 * or DateTime.MinValue, so consumers must handle null on every field. Links between records exist
 * only as integer fields whose names end in ID, such as TERMEKID, UGYFELID or FEJID, and matching
 * them up is left to the code that reads these objects.
 */
namespace LELTAR.Import;

/// <summary>
/// KULCS is a nullable decimal, so an unset value is distinguishable from a zero value.
/// </summary>
internal sealed class NaturaSoftAfaKulcs
{
    public int? ID { get; set; }
    public string? ROVIDNEV { get; set; }
    public string? HOSSZUNEV { get; set; }
    public decimal? KULCS { get; set; }
    public int? NAVCASEID { get; set; }
}

/// <summary>
/// TIPUS is free text rather than an enum, so any grouping by it is done by string comparison
/// elsewhere.
/// </summary>
internal sealed class NaturaSoftCsoport
{
    public int? ID { get; set; }
    public string? TIPUS { get; set; }
    public string? MEGNEVEZES { get; set; }
}

/// <summary>
/// TOROLT and KESZLETKEZELES are strings, not bools, so any yes/no reading of them happens in
/// consuming code. AFAKOD and CSOPORT1 are bare integers with no navigation to other objects.
/// </summary>
internal sealed class NaturaSoftTermek
{
    public int? ID { get; set; }
    public string? MEGNEVEZES { get; set; }
    public string? TERMEKKOD { get; set; }
    public string? CIKKSZAM { get; set; }
    public string? MEE { get; set; }
    public string? VTSZ { get; set; }
    /// <summary>
    /// NETTOAR and BRUTTOAR are stored independently; nothing here keeps one derived from the
    /// other.
    /// </summary>
    public decimal? NETTOAR { get; set; }
    public decimal? BRUTTOAR { get; set; }
    public int? AFAKOD { get; set; }
    public int? CSOPORT1 { get; set; }
    public string? TOROLT { get; set; }
    public string? KESZLETKEZELES { get; set; }
}

/// <summary>
/// Several instances may carry the same TERMEKID, since nothing here enforces uniqueness.
/// </summary>
internal sealed class NaturaSoftTermekAzonosito
{
    public int? ID { get; set; }
    public int? TERMEKID { get; set; }
    public string? ADAT { get; set; }
}

/// <summary>
/// Every field, including the deletion-style TOROLT flag, is an optional string, so empty and
/// missing values both need checking.
/// </summary>
internal sealed class NaturaSoftUgyfel
{
    public int? ID { get; set; }
    public string? SZLANEV { get; set; }
    public string? SZLAORSZAG { get; set; }
    public string? SZLAIRSZ { get; set; }
    public string? SZLAVAROS { get; set; }
    public string? SZLACIM { get; set; }
    public string? KAPCSOLATTARTO { get; set; }
    public string? TELEFON { get; set; }
    public string? BANKSZAMLASZAM { get; set; }
    public string? EMAIL { get; set; }
    public string? WEB { get; set; }
    public string? ADOSZAM { get; set; }
    public string? EUADOSZAM { get; set; }
    public string? TOROLT { get; set; }
}

/// <summary>
/// UGYFELNEV sits beside UGYFELID, so a name is available even when the ID is null or unmatched.
/// </summary>
internal sealed class NaturaSoftBevetBizonylat
{
    public int? ID { get; set; }
    public int? UGYFELID { get; set; }
    public string? UGYFELNEV { get; set; }
    public DateTime? KELT { get; set; }
    public string? HIVATKOZASISZAM { get; set; }
    public string? FELSOMEGJEGYZES { get; set; }
    public string? ALSOMEGJEGYZES { get; set; }
}

/// <summary>
/// NETTO, AFA and BRUTTO are separate nullable values; nothing checks that they add up.
/// </summary>
internal sealed class NaturaSoftSzallitoLevel
{
    public int? ID { get; set; }
    public string? BIZONYLATSZAM { get; set; }
    public int? UGYFELID { get; set; }
    public string? UGYFELNEV { get; set; }
    public DateTime? KELT { get; set; }
    public decimal? NETTO { get; set; }
    public decimal? AFA { get; set; }
    public decimal? BRUTTO { get; set; }
    public string? FELSOMEGJEGYZES { get; set; }
    public string? ALSOMEGJEGYZES { get; set; }
    /// <summary>
    /// SZAMLAKESZULT is a string flag, interpreted by the caller.
    /// </summary>
    public string? SZAMLAKESZULT { get; set; }
}

/// <summary>
/// FIZMODKOD and FIZMODNYOMT are held side by side, as an integer and as text.
/// </summary>
internal sealed class NaturaSoftSzamla
{
    public int? ID { get; set; }
    public string? SZAMLASZAM { get; set; }
    public int? UGYFELID { get; set; }
    public string? UGYFELNEV { get; set; }
    public int? FIZMODKOD { get; set; }
    public string? FIZMODNYOMT { get; set; }
    public DateTime? KELT { get; set; }
    public decimal? NETTO { get; set; }
    public decimal? AFA { get; set; }
    public decimal? BRUTTO { get; set; }
    public string? KESZLETKEZELES { get; set; }
    public string? TIPUSINFO { get; set; }
}

/// <summary>
/// FEJID is only an integer, and FEJTIPUS is a separate string field beside it. Line amounts, unit
/// prices, discount and KESZLETVALTOZAS are independent nullable decimals that nothing here
/// recomputes.
/// </summary>
internal sealed class NaturaSoftBizTetel
{
    public int? ID { get; set; }
    public string? FEJTIPUS { get; set; }
    public int? FEJID { get; set; }
    public int? TERMEKID { get; set; }
    public string? TERMEKNEV { get; set; }
    public string? TERMEKKOD { get; set; }
    public string? CIKKSZAM { get; set; }
    public string? VTSZ { get; set; }
    public string? MEE { get; set; }
    public decimal? MENNYISEG { get; set; }
    public decimal? EGYSEGARNETTO { get; set; }
    public decimal? EGYSEGARBRUTTO { get; set; }
    public decimal? NETTO { get; set; }
    public decimal? AFA { get; set; }
    public decimal? BRUTTO { get; set; }
    public int? AFAKOD { get; set; }
    public string? MEGJEGYZES { get; set; }
    public decimal? KEDVEZMENY { get; set; }
    public decimal? KESZLETVALTOZAS { get; set; }
    public DateTime? DATUM { get; set; }
}

/// <summary>
/// Only an ID, a date and two text fields are kept; nothing here ties line records to it.
/// </summary>
internal sealed class NaturaSoftLeltar
{
    public int? ID { get; set; }
    public DateTime? KELT { get; set; }
    public string? CIM { get; set; }
    public string? MEGJEGYZES { get; set; }
}
