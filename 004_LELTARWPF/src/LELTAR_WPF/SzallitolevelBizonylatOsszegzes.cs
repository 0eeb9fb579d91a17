/*
 * Plain data holders for delivery-note document preparation: an aggregate with the note row,
 * amount totals and lists of existing, to-delete and new rows; one item line's values; and a
 * result that carries either the aggregate or an error message with title and type.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LELTAR_WPF;

/// <summary>
/// A szállítólevélkészítés ablak közös adatszerkezetei.
/// </summary>
internal sealed class SzallitolevelBizonylatOsszegzes
{
    /// <summary>
    /// null! means the row must be set before it is read.
    /// </summary>
    public DataRow SzallitolevelSor { get; set; } = null!;

    public decimal BruttoOsszeg { get; set; }

    public decimal RendezettOsszeg { get; set; }

    public decimal RendezetlenOsszeg { get; set; }

    public decimal TulfizetesOsszeg { get; set; }

    public bool FizetesiModValaszthato { get; set; }

    /// <summary>
    /// The lists are created empty and cannot be replaced, only filled.
    /// </summary>
    public List<DataRow> MeglevoTranzakciok { get; } = [];

    public List<DataRow> TorlendoMeglevoTranzakciok { get; } = [];

    public List<SzallitolevelTetelResz> MeglevoTetelReszek { get; } = [];

    public List<SzallitolevelMentettTetelModositas> MeglevoTetelModositasok { get; } = [];

    public List<DataRow> UjSorok { get; } = [];
}

/// <summary>
/// Egy bizonylattétel adatai.
/// </summary>
internal sealed class SzallitolevelTetelResz
{
    public int BizonylatSorId { get; set; }

    public long Sorrend { get; set; }

    public DateTime? Idopont { get; set; }

    public int TermekId { get; set; }

    public string TermekNev { get; set; } = null!;
    public decimal Mennyiseg { get; set; }
    public string Me { get; set; } = null!;
    public decimal Afa { get; set; }
    /// <summary>
    /// Unlike TermekNev and Me, this defaults to an empty string.
    /// </summary>
    public string AfaJelleg { get; set; } = "";
    public decimal NettoEgysegar { get; set; }
    public decimal BruttoEgysegar { get; set; }
    public string? ElviteliRendezes { get; set; }
    public decimal? EredetiBruttoEgysegar { get; set; }
    public bool KedvezmenyEgyedi { get; set; }
    public decimal? FizetettOsszeg { get; set; }
    public DataRow? TranzakcioSor { get; set; }
}

/// <summary>
/// A bizonylatkészítés eredménye: siker esetén az összegzést,
/// hiba esetén a felhasználónak megjelenítendő hibaüzenetet adja.
/// </summary>
internal sealed class SzallitolevelBizonylatKeszitesiEredmeny
{
    /// <summary>
    /// Private setters leave Siker and Hiba as the only ways to build a result.
    /// </summary>
    public bool Sikeres { get; private set; }
    public SzallitolevelBizonylatOsszegzes? Osszegzes { get; private set; }
    public string? HibaUzenet { get; private set; }
    public string? HibaCim { get; private set; }
    public SzallitolevelBizonylatHibaTipus HibaTipus { get; private set; }

    public static SzallitolevelBizonylatKeszitesiEredmeny Siker(SzallitolevelBizonylatOsszegzes osszegzes)
        => new() { Sikeres = true, Osszegzes = osszegzes };

    /// <summary>
    /// Sikeres stays false and Osszegzes null, and every error gets the same title.
    /// </summary>
    public static SzallitolevelBizonylatKeszitesiEredmeny Hiba(string uzenet, SzallitolevelBizonylatHibaTipus hibaTipus)
        => new() { HibaUzenet = uzenet, HibaCim = "Bizonylatrögzítés", HibaTipus = hibaTipus };
}
