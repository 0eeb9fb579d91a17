using System;

namespace LELTAR.Shared;

/// <summary>
/// Operátor-felületi formázás központja: az ÉÉÉÉ:HH:NN dátumalak, a dátum-időpont alak és az
/// általános decimális kijelzés közös helye.
/// </summary>
public static class KijelzesiFormatumKezelo
{
    /// <summary>
    /// The quoted colons are literal characters. An unquoted ':' would be replaced by the culture's
    /// time separator.
    /// </summary>
    public const string DatumFormatum = "yyyy':'MM':'dd";
    public const string DatumIdopontFormatum = "yyyy':'MM':'dd HH':'mm";

    /// <summary>Formátumjellel együtt, konstans interpolációs szövegként használatos.</summary>
    public const string DatumStringFormatum = "{0:" + DatumFormatum + "}";

    /// <summary>Formátumjellel együtt, konstans interpolációs szövegként használatos.</summary>
    public const string DatumIdopontStringFormatum = "{0:" + DatumIdopontFormatum + "}";

    /// <summary>
    /// 28 optional digits cover decimal's maximum scale, and trailing zeros are dropped. For
    /// example, 1234.5000m shows as 1234.5, grouped.
    /// </summary>
    public const string AltalanosDecimalisFormatum = "#,0.############################";

    /// <summary>Formátumjellel együtt, konstans interpolációs szövegként használatos.</summary>
    public const string AltalanosDecimalisStringFormatum = "{0:" + AltalanosDecimalisFormatum + "}";

    /// <summary>
    /// This uses the current culture, unlike FormazDecimalisErteket.
    /// </summary>
    public static string FormazDatumot(DateTime datum) => datum.ToString(DatumFormatum);

    public static string FormazDatumIdopontot(DateTime idopont) => idopont.ToString(DatumIdopontFormatum);

    public static string FormazDecimalisErteket(decimal ertek)
        => ertek.ToString(AltalanosDecimalisFormatum, PenzugyiErtekKezelo.KijelzesiKultura);
}
