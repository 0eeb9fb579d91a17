/*
 * Tracks the choices for closing a sale, step by step: document type, then payment or settlement
 * mode, then invoice form for invoices. It tells which rows and buttons are visible. Every setter
 * checks the value against the options allowed by the earlier steps, and a choice that is no
 * longer allowed is reset to an empty string.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    internal sealed class EladasLezarasiValasztas
    {
        private static readonly string[] UresValasztasok = Array.Empty<string>();
        private static readonly string[] NyugtaFizetesiModok = { "keszpenz", "bankkartya" };
        private static readonly string[] SzamlaFizetesiModok = { "keszpenz", "bankkartya", "atutalas" };
        private static readonly string[] SzallitolevelRendezesiModok = { "keszpenz", "hitel" };
        private static readonly string[] MindketSzamlaForma = { "NORMAL", "SIMPLIFIED" };
        private static readonly string[] NormalSzamlaForma = { "NORMAL" };

        internal string BizonylatTipus { get; private set; } = "";
        internal string FizetesiVagyRendezesiMod { get; private set; } = "";
        internal string SzamlaKategoria { get; private set; } = "";

        /// <summary>
        /// The second-step options depend on the document type. An empty or unknown type gives
        /// none, which hides the second row.
        /// </summary>
        internal string[] MasodikValasztasok => BizonylatTipus switch
        {
            "Nyugta" => NyugtaFizetesiModok,
            "Számla" => SzamlaFizetesiModok,
            "Szállítólevél" => SzallitolevelRendezesiModok,
            _ => UresValasztasok
        };

        /// <summary>
        /// Only an invoice with a chosen payment mode has form options. Bank transfer ("atutalas")
        /// allows only NORMAL, and the other modes allow both forms.
        /// </summary>
        internal string[] SzamlaFormaValasztasok => BizonylatTipus == "Számla"
            && !string.IsNullOrWhiteSpace(FizetesiVagyRendezesiMod)
            ? (string.Equals(FizetesiVagyRendezesiMod, "atutalas", StringComparison.OrdinalIgnoreCase)
                ? NormalSzamlaForma
                : MindketSzamlaForma)
            : UresValasztasok;

        internal bool MasodikSorLathato => MasodikValasztasok.Length > 0;
        internal bool HarmadikSorLathato => MasodikSorLathato
            && !string.IsNullOrWhiteSpace(FizetesiVagyRendezesiMod);
        internal bool NegyedikSorLathato => BizonylatTipus == "Számla"
            && !string.IsNullOrWhiteSpace(SzamlaKategoria);
        /// <summary>
        /// Direct closing is offered only for a receipt, and setting aside only for a delivery
        /// note, in each case once the second step is chosen.
        /// </summary>
        internal bool KozvetlenLezarasLathato => BizonylatTipus == "Nyugta" && HarmadikSorLathato;
        internal bool FelreteszLathato => BizonylatTipus == "Szállítólevél" && HarmadikSorLathato;

        internal void ValasztBizonylatTipust(string bizonylatTipus)
        {
            string korabbi = BizonylatTipus;
            // The document type is compared exactly and case-sensitively. Any other value clears
            // the type.
            BizonylatTipus = ErvenyesBizonylatTipus(bizonylatTipus) ? bizonylatTipus : "";
            // Changing the type discards both later choices. Choosing the same type again keeps
            // only the later choices that are still allowed.
            if (!string.Equals(korabbi, BizonylatTipus, StringComparison.Ordinal))
            {
                FizetesiVagyRendezesiMod = "";
                SzamlaKategoria = "";
                return;
            }

            if (!Tartalmaz(MasodikValasztasok, FizetesiVagyRendezesiMod))
            {
                FizetesiVagyRendezesiMod = "";
            }
            if (BizonylatTipus != "Számla" || !Tartalmaz(SzamlaFormaValasztasok, SzamlaKategoria))
            {
                SzamlaKategoria = "";
            }
        }

        internal void ValasztMasodikDontest(string ertek)
        {
            // A value that isn't allowed clears the mode. The form is then checked again, so
            // switching from card to transfer drops SIMPLIFIED.
            FizetesiVagyRendezesiMod = Tartalmaz(MasodikValasztasok, ertek) ? ertek : "";
            if (!Tartalmaz(SzamlaFormaValasztasok, SzamlaKategoria))
            {
                SzamlaKategoria = "";
            }
        }

        internal void ValasztSzamlaFormat(string szamlaKategoria)
        {
            SzamlaKategoria = Tartalmaz(SzamlaFormaValasztasok, szamlaKategoria) ? szamlaKategoria : "";
        }

        private static bool ErvenyesBizonylatTipus(string ertek)
            => ertek == "Nyugta" || ertek == "Számla" || ertek == "Szállítólevél";

        /// <summary>
        /// Matching ignores case, and the stored value keeps the caller's spelling. A null or blank
        /// value never matches, so selecting it resets the step.
        /// </summary>
        private static bool Tartalmaz(string[] ertekek, string keresett)
        {
            if (ertekek == null || string.IsNullOrWhiteSpace(keresett))
            {
                return false;
            }

            foreach (string ertek in ertekek)
            {
                if (string.Equals(ertek, keresett, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
    }
}
