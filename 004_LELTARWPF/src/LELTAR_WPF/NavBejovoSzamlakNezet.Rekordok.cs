/*
 * Holds the small record types that the view's partial class passes between its steps. A
 * correction record ties one invoice and its worksheet data to int-keyed collections of row-level
 * edits, and a pending save pairs such a correction with a row and a string approval callback. A
 * supplier record derives its display and search labels from its fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        private sealed record ArraVaroMentes(
            TermekJavitas Javitas,
            BevetelezesTetelElem Sor,
            Func<string, bool> Jovahagy);

        internal sealed record TermekJavitas(
            string NavKulcs,
            NavBejovoSzamla Szamla,
            BevetelezesiMunkalapAdatok Adatok,
            string ForrasUjjlenyomat)
        {
            /// <summary>
            /// A `with` copy of this record shares these same dictionary and set instances, so
            /// edits made through either copy show in both.
            /// </summary>
            internal Dictionary<int, DataRow> Potlasok { get; } = new Dictionary<int, DataRow>();
            internal Dictionary<int, DataRow> AtvaltottSorok { get; } = new Dictionary<int, DataRow>();
            internal Dictionary<int, DataRow> ToroltSorok { get; } = new Dictionary<int, DataRow>();
            internal Dictionary<int, BevetelezesNavForras.CikkszamKotes[]> HozzaadottKodok { get; } = new Dictionary<int, BevetelezesNavForras.CikkszamKotes[]>();
            internal Dictionary<int, string[]> HozzaadottVonalkodok { get; } = new Dictionary<int, string[]>();
            /// <summary>
            /// Adding an index that is already present leaves the set unchanged.
            /// </summary>
            internal HashSet<int> KihagyottNavSorok { get; } = new HashSet<int>();
            internal HashSet<int> KezzelJavitottPotlasok { get; } = new HashSet<int>();
        }

        private sealed record VonalkodSorvalasztas(
            DataSet Adatbazis,
            NavBejovoSzamla Szamla,
            int? BevetelezesId,
            string Kod,
            int? TermekId);

        private sealed record BeszallitoAdat(int Id, string Nev, string Adoszam, string RovidNev)
        {
            public string MegjelenitettNev => BeszallitoNevKezelo.MegjelenitettNev(Nev, RovidNev);
            /// <summary>
            /// With Adoszam blank, Felirat is just MegjelenitettNev; otherwise MegjelenitettNev, "
            /// · " and Adoszam are joined.
            /// </summary>
            public string Felirat => string.IsNullOrWhiteSpace(Adoszam)
                ? MegjelenitettNev
                : MegjelenitettNev + " · " + Adoszam;
            public string KeresesiFelirat => TablaKeresesKezelo.PartnerNevKeresesiErteke(Felirat);
        }
    }
}
