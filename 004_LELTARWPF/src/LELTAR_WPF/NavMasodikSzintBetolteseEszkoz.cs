/*
 * Immutable records for NavMasodikSzintTerv and its parts. KihagyottIndexek is init-only and
 * starts empty, so a plan built without it skips nothing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal sealed record NavMasodikSzintKod(int TermekId, string Kod, bool Vonalkod);
internal sealed record NavMasodikSzintTerv(
    string PillanatKulcs, int ForrasId, DateTime BevetelezesModositva,
    NavTetelPar[] Parok, NavMasodikSzintKod[] Kodok)
{ public int[] KihagyottIndexek { get; init; } = []; }
internal sealed record NavKihagyottTetel(int Sorszam, string Lenyomat);
