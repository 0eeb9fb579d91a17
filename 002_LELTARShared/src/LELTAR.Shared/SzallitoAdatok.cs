/*
 * Two immutable records with value equality: one holds company details, the other ties a company
 * Guid to two boolean flags.
 */
using System;

namespace LELTAR.Shared;

/// <summary>
/// Only Azonosito, Nev and Adoszam are required; Orszag defaults to "Magyarország", Revizio to 0,
/// other fields to empty strings.
/// </summary>
public sealed record KozosCegAdatok(
    Guid Azonosito,
    string Nev,
    string Adoszam,
    string Iranyitoszam = "",
    string Varos = "",
    string Cim = "",
    string Bankszamla = "",
    string Orszag = "Magyarország",
    string Telefon = "",
    string Email = "",
    long Revizio = 0);

public sealed record LeltarCegKotes(
    Guid CegAzonosito,
    bool Zarolt,
    bool Fuggo);
