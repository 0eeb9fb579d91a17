/*
 * Holds an invoice as an immutable snapshot whose constructor validates and normalizes every
 * input. Required texts are trimmed and must not be blank, the three dates are cut to the day, the
 * parties and the totals must be present, and the items are copied into a read-only list. The
 * JsonConstructor attribute makes System.Text.Json deserialize through the same constructor, so
 * loaded snapshots pass the same checks. SzamlaFelPillanatkep is a plain positional record with
 * value equality and no validation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using LELTAR.NAV;

namespace LELTAR_WPF
{
    /// <summary>
    /// Egy számla verziózott, változtathatatlan pillanatképe a kibocsátóval, a vevővel, a tételekkel és az összesítéssel.
    /// </summary>
    public sealed class SzamlaPillanatkep
    {
        /// <summary>
        /// The constructor only requires a positive version and never compares it with this value.
        /// </summary>
        public const int AktualisVerzio = 1;

        [System.Text.Json.Serialization.JsonConstructor]
        public SzamlaPillanatkep(
            int verzio,
            string szamlaszam,
            string szamlaKategoria,
            string fizetesiMod,
            DateTime szamlaKelte,
            DateTime teljesitesDatuma,
            DateTime fizetesiHatarido,
            SzamlaFelPillanatkep kibocsato,
            SzamlaFelPillanatkep vevo,
            IReadOnlyList<SzamlaTetelPillanatkep> tetelek,
            SzamlaOsszesitesPillanatkep osszesites)
        {
            if (verzio <= 0) throw new ArgumentOutOfRangeException(nameof(verzio));
            Verzio = verzio;
            Szamlaszam = NemUres(szamlaszam, nameof(szamlaszam));
            SzamlaKategoria = NemUres(szamlaKategoria, nameof(szamlaKategoria));
            FizetesiMod = NemUres(fizetesiMod, nameof(fizetesiMod));
            SzamlaKelte = szamlaKelte.Date;
            TeljesitesDatuma = teljesitesDatuma.Date;
            FizetesiHatarido = fizetesiHatarido.Date;
            Kibocsato = kibocsato ?? throw new ArgumentNullException(nameof(kibocsato));
            Vevo = vevo ?? throw new ArgumentNullException(nameof(vevo));
            Osszesites = osszesites ?? throw new ArgumentNullException(nameof(osszesites));
            // A null list becomes empty, a null item throws, and ToArray copies the items, so
            // later changes to the caller's list do not reach the snapshot.
            var tetelTomb = (tetelek ?? Array.Empty<SzamlaTetelPillanatkep>()).Select(tetel =>
                tetel ?? throw new ArgumentException("A tétellista nem tartalmazhat null elemet.", nameof(tetelek))).ToArray();
            Tetelek = new ReadOnlyCollection<SzamlaTetelPillanatkep>(tetelTomb);
        }

        public int Verzio { get; }
        public string Szamlaszam { get; }
        public string SzamlaKategoria { get; }
        public string FizetesiMod { get; }
        public DateTime SzamlaKelte { get; }
        public DateTime TeljesitesDatuma { get; }
        public DateTime FizetesiHatarido { get; }
        public SzamlaFelPillanatkep Kibocsato { get; }
        public SzamlaFelPillanatkep Vevo { get; }
        public IReadOnlyList<SzamlaTetelPillanatkep> Tetelek { get; }
        public SzamlaOsszesitesPillanatkep Osszesites { get; }

        private static string NemUres(string ertek, string parameterNev)
        {
            // Whitespace-only input throws, naming the parameter; otherwise the trimmed value is
            // stored, so "  A-1 " becomes "A-1".
            if (string.IsNullOrWhiteSpace(ertek))
                throw new ArgumentException("Az érték nem lehet üres.", parameterNev);
            return ertek.Trim();
        }
    }

    public sealed record SzamlaFelPillanatkep(string Nev, string Cim, string Adoszam, string Bankszamlaszam);
}
