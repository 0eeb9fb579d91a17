/*
 * Holds the link between a receipt, identified by id and key, and a NAV invoice key, together with
 * an optional second-level plan and the item pairings, price approvals and excluded items recorded
 * for it. Each array property falls back to an empty array when left unset. A zero-length array is
 * swapped for the shared empty instance. The nullable extras are left out of JSON output when
 * null.
 */
using System;
using System.Text.Json.Serialization;

namespace LELTAR_WPF
{
    internal sealed record NavBevetelezesKapcsolat(
        int BevetelezesId,
        string BevetelezesKulcs,
        string NavSzamlaKulcs,
        NavMasodikSzintTerv? MasodikSzint = null,
        bool MasodikSzintMentve = false)
    {
        public bool Megosztott { get; init; }

        /// <summary>
        /// With WhenWritingNull the property is left out of serialized JSON while it is null,
        /// whereas EredetiBevetelezesId and EredetiBevetelezesKulcs are written even when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TortenetiForrasId { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NavKihagyottTetel[]? AutomatikusAtvetelKizarasok { get; init; }

        public int? EredetiBevetelezesId { get; init; }
        public string? EredetiBevetelezesKulcs { get; init; }

        public NavJovahagyottArTetelPar[] JovahagyottArTetelParok
        {
            get => _jovahagyottArTetelParok;
            // The pattern only matches a non-null, zero-length array, so an empty input becomes
            // the shared empty instance and a null value is stored unchanged.
            init => _jovahagyottArTetelParok = value is { Length: 0 } ? Array.Empty<NavJovahagyottArTetelPar>() : value;
        }
        /// <summary>
        /// Starting from the empty array means a record built without this property returns an
        /// empty array rather than null.
        /// </summary>
        private NavJovahagyottArTetelPar[] _jovahagyottArTetelParok = Array.Empty<NavJovahagyottArTetelPar>();

        public NavKeziTetelPar[] KeziTetelParok
        {
            get => _keziTetelParok;
            init => _keziTetelParok = value is { Length: 0 } ? Array.Empty<NavKeziTetelPar>() : value;
        }
        private NavKeziTetelPar[] _keziTetelParok = Array.Empty<NavKeziTetelPar>();

        public NavKihagyottTetel[] KeziDijTetelek
        {
            get => _keziDijTetelek;
            init => _keziDijTetelek = value is { Length: 0 } ? Array.Empty<NavKihagyottTetel>() : value;
        }
        private NavKihagyottTetel[] _keziDijTetelek = Array.Empty<NavKihagyottTetel>();

        public NavKihagyottTetel[] KihagyottTetelek
        {
            get => _kihagyottTetelek;
            init => _kihagyottTetelek = value is { Length: 0 } ? Array.Empty<NavKihagyottTetel>() : value;
        }
        private NavKihagyottTetel[] _kihagyottTetelek = Array.Empty<NavKihagyottTetel>();
    }

    internal sealed record NavKeziTetelPar(
        int NavSorszam,
        int HelyiIndex,
        string Lenyomat);

    internal sealed record NavJovahagyottArTetelPar(
        int HelyiIndex,
        string Lenyomat);
}
