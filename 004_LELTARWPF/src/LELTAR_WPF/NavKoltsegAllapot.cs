using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LELTAR_WPF;

/// <summary>Költség-jelöléshez tartozó NAV-partner adószáma és neve.</summary>
internal sealed record NavKoltsegPartner(string Adoszam, string Nev)
{
    /// <summary>
    /// This derived name is not serialized, so only Adoszam and Nev are persisted.
    /// </summary>
    [JsonIgnore]
    public string MegjelenitettNev => NavBejovoTetelSor.NevetMegjelenit(Nev);
}

/// <summary>NAV-számla kulcsa és költség-jelölése (null, ha nincs megadva).</summary>
internal sealed record NavKoltsegSzamla(string SzamlaKulcs, bool? Koltseg);

/// <summary>Verziózott, revízióval ellátott költség-jelölési állapot partnerekkel és számlákkal.</summary>
internal sealed record NavKoltsegAllapot(int Verzio, string Azonossag, long Revizio, IReadOnlyList<NavKoltsegPartner> Partnerek, IReadOnlyList<NavKoltsegSzamla> Szamlak);
