/*
 * Two property bags with no logic of their own. Nullable bools and decimals keep "not set" apart
 * from false or zero. Only Keszletkezelt starts as true; every other property starts as null or
 * false.
 */
using System.Collections.Generic;

namespace LELTAR_WPF
{
    internal sealed class UjTermekAdatok
    {
        /// <summary>
        /// The value is passed through as given and is never checked here.
        /// </summary>
        internal VonalkodUtkozesTerv VonalkodUtkozes { get; set; }
        internal string Nev { get; set; }
        internal IReadOnlyList<string> Cikkszamok { get; set; }
        internal IReadOnlyDictionary<string, string> CikkszamCserek { get; set; }
        internal decimal? BruttoEladasiAr { get; set; }
        internal string Afa { get; set; }
        internal bool Fad { get; set; }
        /// <summary>
        /// Both this and Aktiv are nullable, so null stays separate from an explicit false.
        /// </summary>
        internal bool? NemKivanatos { get; set; }
        internal bool? Aktiv { get; set; }
        internal string Mertekegyseg { get; set; }
        internal string Kategoria { get; set; }
        /// <summary>
        /// A new instance counts as stock-managed unless the caller sets this to false.
        /// </summary>
        internal bool Keszletkezelt { get; set; } = true;
        internal decimal? NettoBeszerzesiAr { get; set; }
        /// <summary>
        /// Both a single Vonalkod and a Vonalkodok list exist, and nothing here keeps them
        /// consistent.
        /// </summary>
        internal string Vonalkod { get; set; }
        internal IReadOnlyList<string> Vonalkodok { get; set; }
        internal int? CikkszamBeszallitoId { get; set; }
        internal bool VonalkodokModositando { get; set; }
        internal bool KeszletkezelesModositando { get; set; }
    }

    /// <summary>
    /// Address, contact and bank fields are all free strings. KedvezmenySzazalek is nullable, so
    /// null stays separate from zero.
    /// </summary>
    internal sealed class UjPartnerAdatok
    {
        internal string Nev { get; set; }
        internal string RovidNev { get; set; }
        internal string PartnerTipus { get; set; }
        internal string Adoszam { get; set; }
        internal string AfaCsoportAdoszam { get; set; }
        internal string EuAdoszam { get; set; }
        internal string Orszag { get; set; }
        internal string Iranyitoszam { get; set; }
        internal string Varos { get; set; }
        internal string Cim { get; set; }
        internal string Telefon { get; set; }
        internal string Kapcsolattarto { get; set; }
        internal string Email { get; set; }
        internal string Weboldal { get; set; }
        internal string Bankszamla { get; set; }
        internal decimal? KedvezmenySzazalek { get; set; }
        internal bool Maganszemely { get; set; }
    }
}
