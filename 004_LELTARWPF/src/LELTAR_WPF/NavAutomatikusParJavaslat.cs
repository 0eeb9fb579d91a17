using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LELTAR.NAV;
using LELTAR.Szamlazas;

namespace LELTAR_WPF {
    /// <summary>NAV előtörténeti bevételezési jelölt: egyező egységárak száma és a két oldal nettó összege.</summary>
    internal sealed record NavTortenetiBevetelezesJelolt(
        int EgyezoEgysegarak,
        decimal? NavNetto,
        decimal? BevetelezesiNetto);

    /// <summary>NAV ↔ bevételezés automatikus párjavaslat. A <see cref="Tetelek"/> a tételsor-párosítás adatait hordozza,
    /// a <see cref="FejlecAzonossag"/> a fejléc-alapú párosítást jelöli, a <see cref="Megosztott"/> pedig
    /// több bevételezési bizonylatot is tartalmazhat.
    /// </summary>
    internal sealed record NavAutomatikusParJavaslat(
        NavAutomatikusSzamla Nav,
        BevetelezesListaElem Bevetelezes,
        int ForrasId,
        NavMasodikSzintTerv MasodikSzint,
        NavAutomatikusTetelParok? Tetelek = null,
        bool FejlecAzonossag = false,
        BevetelezesListaElem[]? Megosztott = null) {
        /// <summary>
        /// A javaslatban szereplő bevételezési bizonylatok — ha nincs <see cref="Megosztott"/> lista, csak a <see cref="Bevetelezes"/>,
        /// egyébként a lista elemei.
        /// </summary>
        internal IEnumerable<BevetelezesListaElem> Bizonylatok => Megosztott ?? new[] { Bevetelezes };

        /// <summary>
        /// A javaslat bizonyíték-prioritása, alapértéke 1.
        /// </summary>
        internal int BizonyitekPrioritas { get; init; } = 1;

        /// <summary>
        /// Opcionális előtörténeti bevételezési jelölt.
        /// </summary>
        internal NavTortenetiBevetelezesJelolt? TortenetiJelolt { get; init; }
    }

    /// <summary>NAV ↔ bevételezés automatikus tételsor-párosításának adatai.</summary>
    internal sealed record NavAutomatikusTetelParok(
        NavBejovoTetelSor[] Bal,
        BevetelezesTetelElem[] Jobb,
        IReadOnlyList<NavTetelPar> Parok,
        bool TeljesKodAzonossag,
        string? MasodikSzintAkadaly = null,
        bool TeljesTermekAzonossag = false,
        bool HianyzoTermekPotlas = false,
        bool TeljesPenzugyiEgyezes = false);
}
