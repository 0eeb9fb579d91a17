/*
 * Plain data holders for a document correction: BizonylatAktualisAllapot carries the document
 * being corrected with its totals, partner, edit count, invalidation flag and item rows, and
 * BizonylatKorrekcioMentesEredmeny carries the outcome shown after saving. Neither class contains
 * logic or raises change notifications, so whatever fills them must keep totals and lookups
 * consistent with Tetelek.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// A korrigálandó bizonylat aktuális állapota tételekkel és összegekkel.
    /// </summary>
    public sealed class BizonylatAktualisAllapot
    {
        /// <summary>
        /// Initialised with null! only to silence nullable warnings, so it stays null until a
        /// caller assigns it.
        /// </summary>
        public BizonylatListaElem EredetiBizonylat { get; set; } = null!;

        public decimal NettoVegosszeg { get; set; }

        public decimal BruttoVegosszeg { get; set; }

        public decimal KorabbanFizetettOsszeg { get; set; }

        public int? PartnerId { get; set; }

        public string PartnerNev { get; set; } = "";

        public int ModositasokSzama { get; set; }

        public bool Ervenytelenitve { get; set; }

        public List<BizonylatKorrekcioTetel> Tetelek { get; } = new();

        /// <summary>
        /// Each int key holds one entry, so two rows sharing a key cannot both be kept here.
        /// </summary>
        public Dictionary<int, BizonylatKorrekcioTetel> EredetiTetelekTermekenkent { get; } = new();

        public Dictionary<int, decimal> EredetiOsszMennyisegTermekenkent { get; } = new();
    }

    /// <summary>
    /// Mentés utáni felhasználói visszajelzés.
    /// </summary>
    public sealed class BizonylatKorrekcioMentesEredmeny
    {
        public bool Sikeres { get; set; }

        /// <summary>
        /// This default title remains unless the saving code overwrites it.
        /// </summary>
        public string Cim { get; set; } = "Bizonylatkorrekció";

        public string Uzenet { get; set; } = "";

        public int UjBizonylatId { get; set; }

        public string UjBizonylatszam { get; set; } = "";

        /// <summary>
        /// Nullable, so null marks that no delivery-note id was set.
        /// </summary>
        public int? UjSzallitolevelId { get; set; }

        public string UjSzallitolevelSzam { get; set; } = "";
    }
}
