/*
 * Plain data holders for the delivery note view. The first holds the header: identity, state
 * labels, dates, partner, issuer, related document and correction data, totals and debt. The other
 * two are a line item and a VAT-group summary row. Apart from a few read-only labels worked out
 * from other properties, they have no logic. The two lists start empty and are only appended to.
 * The totals are set separately, after the lines are added.
 */
using System;
using System.Collections.Generic;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    /// <summary>
    /// A szállítólevél megjelenítésének pillanatképes adatmodellje.
    /// </summary>
    public sealed class SzallitolevelMegjelenitesiAdatok
    {
        public int? SzallitolevelId { get; set; }
        public string Bizonylatszam { get; set; } = "";
        /// <summary>
        /// Prefers the document number. When that is blank it falls back to "#" plus the id, e.g.
        /// id 42 gives "#42". With neither, it gives "NEM RÖGZÍTETT".
        /// </summary>
        public string AzonositoFelirat => string.IsNullOrWhiteSpace(Bizonylatszam) ? (SzallitolevelId.HasValue ? "#" + SzallitolevelId.Value : "NEM RÖGZÍTETT") : Bizonylatszam;
        public bool Lezart { get; set; }
        public string AllapotFelirat { get; set; } = "";
        public string AllapotMagyarazat { get; set; } = "";
        public bool AktualisMunkalapPillanatkep { get; set; }
        public DateTime? Letrehozva { get; set; }
        public DateTime? Lezarva { get; set; }
        public int? PartnerId { get; set; }
        public string PartnerNev { get; set; } = "";
        public string PartnerCim { get; set; } = "";
        public string PartnerAdoszam { get; set; } = "";
        public SzamlaKibocsatoAdatok? Kibocsato { get; set; }
        public string Megjegyzes { get; set; } = "";
        public string KapcsolodoBizonylatFelirat { get; set; } = "";
        /// <summary>
        /// True only when the related-document label holds non-whitespace text.
        /// </summary>
        public bool VanKapcsolodoBizonylat => !string.IsNullOrWhiteSpace(KapcsolodoBizonylatFelirat);
        public bool KorrekciosSzallitolevel { get; set; }
        public string KorrekcioTipus { get; set; } = "";
        public int? EredetiSzallitolevelId { get; set; }
        /// <summary>
        /// Chooses the printed title from the correction flag alone.
        /// </summary>
        public string DokumentumCim => KorrekciosSzallitolevel ? "KORREKCIÓS SZÁLLÍTÓLEVÉL" : "SZÁLLÍTÓLEVÉL";
        /// <summary>
        /// Get-only and created empty, so callers add items rather than replace the list. Nothing
        /// here clears it.
        /// </summary>
        public List<SzallitolevelMegjelenitoTetel> Tetelek { get; } = new();
        public List<SzallitolevelMegjelenitoAfaOsszesites> AfaOsszesitesek { get; } = new();
        /// <summary>
        /// These totals are plain stored values. Nothing keeps them in step with Tetelek, so
        /// whoever fills the lines must also set them.
        /// </summary>
        public decimal NettoVegosszeg { get; set; }
        public decimal AfaVegosszeg { get; set; }
        public decimal BruttoVegosszeg { get; set; }
        public decimal Tartozas { get; set; }
        public bool FizetettsegIsmeretlen { get; set; }
    }

    public sealed class SzallitolevelMegjelenitoTetel
    {
        public int TermekId { get; set; }
        public string Cikkszam { get; set; } = "";
        public string TermekNev { get; set; } = "";
        public decimal Mennyiseg { get; set; }
        public string Me { get; set; } = "";
        public decimal Afa { get; set; }
        public string AfaJelleg { get; set; } = "";
        /// <summary>
        /// Worked out again on each read from Afa and AfaJelleg through AfaJellegKezelo, so
        /// changing either one changes the label.
        /// </summary>
        public string AfaFelirat => AfaJellegKezelo.AfaFelirat(Afa, AfaJelleg);
        public decimal NettoEgysegar { get; set; }
        public decimal BruttoEgysegar { get; set; }
        public decimal NettoSorOsszeg { get; set; }
        public decimal AfaSorOsszeg { get; set; }
        public decimal BruttoSorOsszeg { get; set; }
        /// <summary>
        /// Defaults to the same "Ismeretlen" text that the builders use when they get a blank
        /// label.
        /// </summary>
        public string FizetettsegFelirat { get; set; } = "Ismeretlen";
    }

    public sealed class SzallitolevelMegjelenitoAfaOsszesites
    {
        public decimal Afa { get; set; }
        public string AfaJelleg { get; set; } = "";
        public string AfaFelirat => AfaJellegKezelo.AfaFelirat(Afa, AfaJelleg);
        public decimal NettoOsszeg { get; set; }
        public decimal AfaOsszeg { get; set; }
        public decimal BruttoOsszeg { get; set; }
    }
}
