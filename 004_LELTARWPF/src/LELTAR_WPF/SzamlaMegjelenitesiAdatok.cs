/*
 * Holds the display values for one saved invoice, filled by SzamlaMegjelenitesiAdatKeszito and
 * passed to the invoice windows. Most members are settable values whose strings default to empty.
 * A few read-only properties derive the title, identifier label, deadline text, correction flag
 * and reverse-charge flag from them, so these results follow whatever their inputs are set to.
 */
using System;
using System.Collections.Generic;

using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Egy elmentett számla megjelenítési pillanatképe.
    /// </summary>
    internal sealed class SzamlaMegjelenitesiAdatok
    {
        public int SzamlaId { get; set; }

        public string
            Bizonylatszam
        { get; set; } = "";

        public string
            SzamlaKategoria
        { get; set; } = "";

        /// <summary>
        /// When true, DokumentumCim switches to NAV-style titles, and EredetiBizonylatFelirat alone
        /// makes KorrekciosBizonylat true.
        /// </summary>
        public bool NavAdatNezet { get; set; }

        public DateTime KibocsatasDatum { get; set; }

        public DateTime TeljesitesDatum { get; set; }

        public DateTime? FizetesiHatarido { get; set; }

        public string
            FizetesiMod
        { get; set; } = "";


        public string
            FizetesiModFelirat
        { get; set; } = "";

        public bool KorrekciosBizonylat =>
            !string.IsNullOrWhiteSpace(KorrekcioTipus) ||
            (NavAdatNezet && !string.IsNullOrWhiteSpace(EredetiBizonylatFelirat));

        /// <summary>
        /// True when any item has reverse-charge VAT. On a correction only items with positive
        /// quantity count, so reverse-charge items with zero or negative quantity alone do not
        /// raise it.
        /// </summary>
        public bool ForditottAdozasFejlec =>
            Tetelek.Exists(tetel => tetel.ForditottAfa && (!KorrekciosBizonylat || tetel.Mennyiseg > 0));

        public string
            NavAllapotFelirat
        { get; set; } = "";

        public string
            KorrekcioTipus
        { get; set; } = "";


        public string
            EredetiBizonylatFelirat
        { get; set; } = "";

        public int KorrekcioSorszam { get; set; }

        public string
            KorrekcioOk
        { get; set; } = "";

        /// <summary>
        /// Checks run in priority order: the NAV correction view, then the modositas and
        /// ervenytelenites types, then the plain title. A NAV view with an original label therefore
        /// gets the NAV correction title even for type modositas.
        /// </summary>
        public string DokumentumCim
        {
            get
            {
                if (NavAdatNezet && !string.IsNullOrWhiteSpace(EredetiBizonylatFelirat))
                    return "KORREKCIÓS SZÁMLAADATOK · NAV";

                if (KorrekcioTipus == "modositas")
                    return "MÓDOSÍTÓ SZÁMLA";

                if (KorrekcioTipus == "ervenytelenites")
                    return "ÉRVÉNYTELENÍTŐ SZÁMLA (SZTORNÓ)";

                return NavAdatNezet ? "SZÁMLA · NAV-ADATOK" : "SZÁMLA";
            }
        }

        public string AzonositoFelirat
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Bizonylatszam))
                    return Bizonylatszam;

                // Without a document number a placeholder with the internal id is shown; for
                // example, id 42 gives HIÁNYZÓ-SZÁMLASZÁM-42.
                return "HIÁNYZÓ-SZÁMLASZÁM-" + SzamlaId;
            }
        }

        /// <summary>
        /// Year, month and day are separated by literal colons, so the output does not depend on
        /// culture date separators.
        /// </summary>
        public string FizetesiHataridoFelirat =>
            FizetesiHatarido == null
                ? "Nincs rögzítve"
                : FizetesiHatarido.Value.ToString("yyyy':'MM':'dd");

        public string
            KibocsatoNev
        { get; set; } = "";

        public string
            KibocsatoCim
        { get; set; } = "";

        public string
            KibocsatoAdoszam
        { get; set; } = "";

        public string
            KibocsatoBankszamla
        { get; set; } = "";

        public string
            KibocsatoKapcsolat
        { get; set; } = "";

        public string
            VevoNev
        { get; set; } = "";

        public string
            VevoCim
        { get; set; } = "";

        public string
            VevoEuAdoszam
        { get; set; } = "";

        public string
            VevoEmail
        { get; set; } = "";

        public string
            VevoAdoszam
        { get; set; } = "";

        /// <summary>
        /// Kizárólag csoporttagi azonosításhoz kapcsolódó adószám.
        /// </summary>
        public string
            VevoCsoporttagAdoszam
        { get; set; } = "";

        public decimal NettoVegosszeg { get; set; }

        public decimal AfaVegosszeg { get; set; }

        public decimal BruttoVegosszeg { get; set; }

        public decimal? KorrekcioTeljesBrutto { get; set; }

        public decimal? KorrekcioKorabbanFizetett { get; set; }

        public decimal? KorabbanFizetettOsszeg { get; set; }

        public decimal FizetendoOsszeg { get; set; }

        /// <summary>
        /// Getter-only lists are created empty with the object, so callers add items to them
        /// instead of replacing them.
        /// </summary>
        public List<BizonylatTetelElem> Tetelek { get; } = new();

        public List<BizonylatAfaOsszesitoElem> AfaOsszesitesek { get; } = new();

        public string
            Figyelmeztetes
        { get; set; } = "";
    }
}
