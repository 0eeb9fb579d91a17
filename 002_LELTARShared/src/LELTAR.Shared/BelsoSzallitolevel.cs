using System;
using System.Text.Json.Serialization;

namespace LELTAR.Shared;

/// <summary>Szállítólevél partnere (vevő).</summary>
public sealed record OfflineSzallitolevelPartner(
    string Nev,
    string Adoszam,
    string Iranyitoszam,
    string Varos,
    string Cim,
    bool Maganszemely);

/// <summary>Szállítólevél tétele.</summary>
public sealed record OfflineSzallitolevelTetel(
    int TermekId,
    string Megnevezes,
    string Mertekegyseg,
    decimal Mennyiseg,
    [property: JsonRequired] decimal BruttoEgysegar,
    [property: JsonRequired] decimal AfaSzazalek,
    [property: JsonRequired] bool ForditottAfa,
    [property: JsonRequired] bool Keszletkezelt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Cikkszam = null);

/// <summary>Offline szállítólevél.</summary>
public sealed record OfflineSzallitolevel(
    Guid Azonosito,
    string Hatokor,
    string Adotorzs,
    string Bizonylatszam,
    DateTimeOffset Kelt,
    OfflineSzallitolevelPartner Partner,
    string Megjegyzes,
    [property: JsonRequired] bool KeszpenzzelFizetett,
    OfflineSzallitolevelTetel[] Tetelek);

/// <summary>Átvételi visszaigazolás.</summary>
public sealed record OfflineSzallitolevelAtvetelVisszaigazolas(
    Guid Azonosito,
    string Hatokor,
    string Adotorzs,
    string Sha256,
    int LeltarSzallitolevelId);
