/*
 * Declares sealed positional records that only carry data, with no behaviour of their own, and
 * that compare by value across all their fields.
 */
using System;

namespace LELTAR.Shared;

// ── Napi készletérték-történet DTO-k ───────────────────────────────────────

public sealed record NapiKeszletertekSor(
    DateTime Nap,
    decimal? NettoErtek,
    decimal IsmertNettoErtek,
    int? NemErtekelhetoTermekekSzama,
    NapiKeszletertekAdatallapot Adatallapot,
    string? AdatallapotMegjegyzes,
    NapiKeszletertekEredet Eredet,
    DateTime ForrasNap,
    DateTime ForrasallapotEkkor,
    DateTime SzamitvaEkkor);

// ── Esemény-időrend ────────────────────────────────────────────────────────

public sealed record TortenetiKeszletTermek(
    int TermekId,
    string Nev,
    string Me,
    decimal? MaiMennyiseg);

/// <summary>
/// Idopont, Keszlethatas and NettoBeszerzesiEgysegar are nullable, so a consumer must handle an
/// event that lacks a time, a stock effect or a unit price.
/// </summary>
public sealed record KeszletEsemeny(
    int TranzakcioId,
    int TermekId,
    string KapcsoltTipus,
    int KapcsoltId,
    DateTime? Idopont,
    decimal? Keszlethatas,
    decimal? NettoBeszerzesiEgysegar,
    int ForrasSorrend,
    DateTime? TaroltIdopont);

/// <summary>
/// Lezart and Ervenytelenitve are bool?, so each can be unknown as well as true or false.
/// </summary>
public sealed record TortenetiBevetelezesFejlec(
    int BevetelezesId,
    DateTime? AruBeerkezese,
    DateTime? Letrehozva,
    bool? Lezart,
    bool? Ervenytelenitve,
    DateTime? ErvenytelenitveEkkor);
