/*
 * Immutable JSON-serializable records for an offline product catalog tagged with Hatokor, Adotorzs
 * and creation time, plus numbered stock-movement lines.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LELTAR.Shared;

/// <summary>
/// A null Cikkszam is left out of the serialized JSON instead of being written as null.
/// </summary>
public sealed record OfflineTermek(
    int TermekId,
    string Megnevezes,
    string Mertekegyseg,
    decimal BruttoEgysegar,
    decimal AfaSzazalek,
    bool ForditottAfa = false,
    bool Keszletkezelt = true,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Cikkszam = null);

public sealed record OfflineTermektor(string Hatokor, string Adotorzs, DateTimeOffset Keszult, OfflineTermek[] Termekek);

public sealed record OfflineMozgasTetel(
    int Sorszam,
    int TermekId,
    decimal Mennyiseg,
    string Mertekegyseg,
    bool Keszletkezelt = true);
