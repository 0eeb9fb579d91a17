/*
 * Holds per-list view settings as plain settable properties: display toggles, an optional NAV
 * pairing filter, and a map from string keys to the remembered NAV incoming selection. Each
 * remembered selection records the partner, invoice, invoice line and receipt identifiers, so the
 * same position can be found again.
 */
using System.Collections.Generic;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal sealed class ListaNezetBeallitasok
{
    public bool KontrasztosNezet { get; set; }
    public bool SzallitolevelLezartakMutatasa { get; set; }
    public bool NavBejovoReszletesNezet { get; set; }
    public bool NavBejovoKoltsegNezet { get; set; }
    public bool NavBejovoCsakParositatlan { get; set; }
    public NavParositasSzuro? NavBejovoParositasSzuro { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so entries can be added without a null check.
    /// </summary>
    public Dictionary<string, NavBejovoNezetKijeloles> NavBejovoKijelolesek { get; set; } = [];
}

// Partneren kívül a számlát / bevételezési tételt is rögzíteni kell: egy NAV-partnernek több számlája,
// és több azonos számlasorszámú tétele is lehet.
internal sealed record NavBejovoNezetKijeloles
{
    public string PartnerKulcs { get; init; } = "";
    public string? SzamlaKulcs { get; init; }
    public int? SzamlatetelSorszam { get; init; }
    public bool SzamlatetelKibontva { get; init; }
    public int? BevetelezesId { get; init; }
    public string? BevetelezesKulcs { get; init; }
    public NavBejovoBevetelezesiTetelKijeloles? BevetelezesiTetel { get; init; }
}
