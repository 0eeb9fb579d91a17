/*
 * Bundles one download run's outcome: the products, completion and cancel flags, errors, warnings,
 * collisions, the fetched pages, and the discovery and network request counts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraLetoltesEredmeny(IReadOnlyList<LorritraTermek> Termekek, bool LetoltesTeljes, bool Megszakitva,
    IReadOnlyList<LorritraDiagnosztika> Hibak, IReadOnlyList<LorritraDiagnosztika> Figyelmeztetesek, IReadOnlyList<LorritraUtkozes> Utkozesek,
    IReadOnlyList<LorritraOldal> Oldalak, int FelderitettOldalak, int FelderitettTermekUrl, long HalozatiKeresek)
{
    /// <summary>
    /// JsonIgnore keeps System.Text.Json from writing or reading this, so after deserialization it
    /// stays null.
    /// </summary>
    [JsonIgnore]
    public long? MunkamenetVerzio { get; init; }
}
