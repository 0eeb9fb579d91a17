/*
 * Immutable records carry product data: each product keeps its optional identifier, price, unit
 * and category fields along with the observations it came from. A summary record groups products,
 * conflicts and warnings, and a separate record holds progress counters for pages, products and
 * errors.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraUtkozes(
    string Tipus,
    IReadOnlyList<LorritraTermekMegfigyeles> Forrasok);

internal sealed record LorritraTermek(
    string? BelsoId,
    Uri? TermekUrl,
    string Nev,
    string? Cikkszam,
    decimal? NettoAr,
    string? Penznem,
    decimal? EgysegMennyiseg,
    string? Mertekegyseg,
    IReadOnlyList<string> Kategoriak,
    IReadOnlyList<LorritraTermekMegfigyeles> Forrasok)
{
    public decimal? NyilvanosBruttoAr { get; init; }

    /// <summary>
    /// System.Text.Json skips this price when serializing and deserializing, so it never appears in
    /// the JSON form of a product.
    /// </summary>
    [JsonIgnore]
    public decimal? BejelentkezettNettoAr { get; init; }

    /// <summary>
    /// True only for a code that starts with C_KIT or G_KIT in any letter case and whose sixth
    /// character, if there is one, is an underscore or an ASCII digit. For example, "c_kit_a" and
    /// "G_KIT3" qualify, but "C_KITA" does not.
    /// </summary>
    public bool Szettkomponens =>
        Cikkszam is { } d &&
        (d.StartsWith("C_KIT", StringComparison.OrdinalIgnoreCase) || d.StartsWith("G_KIT", StringComparison.OrdinalIgnoreCase)) &&
        (d.Length == 5 || d[5] == '_' || char.IsAsciiDigit(d[5]));
}

internal sealed record LorritraOsszesites(
    IReadOnlyList<LorritraTermek> Termekek,
    IReadOnlyList<LorritraUtkozes> Utkozesek,
    IReadOnlyList<LorritraDiagnosztika> Figyelmeztetesek);

internal sealed record LorritraLetoltesHaladas(
    int FeldolgozottOldalak,
    int FelderitettOldalak,
    int Termekek,
    int Hibak);
