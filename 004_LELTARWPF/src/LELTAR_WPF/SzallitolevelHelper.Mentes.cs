/*
 * Holds the data that is passed around when delivery notes are saved or deleted. This covers
 * result objects with a state, a message, a title and a message type, and prepared lists of
 * transaction rows or item changes whose success depends only on whether any error strings were
 * collected. It also holds a set of UI callbacks and a minimal source record made of a number and
 * a date. The item change class works out derived values from its old and new fields, and can copy
 * its new values onto an item part.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace LELTAR_WPF
{
    internal sealed class SzallitolevelMentesInditasEredmeny
    {
        public SzallitolevelMentesInditasAllapot Allapot { get; set; }

        public string Uzenet { get; set; }

        public string Cim { get; set; }

        public SzallitolevelMentesUzenetTipus UzenetTipus { get; set; }
    }

    internal sealed class SzallitolevelMentettTetelTorlesElokeszitesEredmeny
    {
        internal List<DataRow> TranzakcioSorok { get; } = new();

        internal List<string> Hibak { get; } = new();

        /// <summary>
        /// True exactly when no error was added, so a single entry in Hibak marks the whole
        /// preparation as failed, even if rows were collected.
        /// </summary>
        internal bool Sikeres => Hibak.Count == 0;
    }

    internal sealed class SzallitolevelMentettTetelModositas
    {
        internal DataRow TranzakcioSor { get; set; }

        internal int BizonylatSorId { get; set; }

        internal decimal RegiMennyiseg { get; set; }

        internal decimal UjMennyiseg { get; set; }

        internal decimal RegiKeszletvaltozas { get; set; }

        internal decimal UjBruttoEgysegar { get; set; }

        internal decimal UjNettoEgysegar { get; set; }

        internal decimal? UjEredetiBruttoEgysegar { get; set; }

        internal bool UjKedvezmenyEgyedi { get; set; }

        internal decimal? UjFizetettOsszeg { get; set; }

        /// <summary>
        /// Compares only the quantities, so a change in price or discount alone leaves this false.
        /// </summary>
        internal bool MennyisegValtozott =>
            RegiMennyiseg != UjMennyiseg;

        /// <summary>
        /// A row that had no stock movement (0) keeps none, and any other row gets the negated new
        /// quantity whatever the old sign was. For example, old -3 and new quantity 5 gives -5,
        /// while old 0 and new quantity 5 gives 0.
        /// </summary>
        internal decimal UjKeszletvaltozas =>
            RegiKeszletvaltozas == 0
                ? 0
                : -UjMennyiseg;

        /// <summary>
        /// Overwrites all six fields of the part with the new values, including the nullable ones,
        /// so a null new value clears the part's value. A null part is silently ignored.
        /// </summary>
        internal void AlkalmazTetelReszre(SzallitolevelTetelResz tetelResz)
        {
            if (tetelResz == null)
                return;

            tetelResz.Mennyiseg = UjMennyiseg;
            tetelResz.BruttoEgysegar = UjBruttoEgysegar;
            tetelResz.NettoEgysegar = UjNettoEgysegar;
            tetelResz.EredetiBruttoEgysegar = UjEredetiBruttoEgysegar;
            tetelResz.KedvezmenyEgyedi = UjKedvezmenyEgyedi;
            tetelResz.FizetettOsszeg = UjFizetettOsszeg;
        }
    }

    internal sealed class SzallitolevelMentettTetelModositasElokeszitesEredmeny
    {
        internal List<SzallitolevelMentettTetelModositas> Modositasok { get; } = new();

        internal List<string> Hibak { get; } = new();

        /// <summary>
        /// Same rule as for deletion: success means the error list is empty.
        /// </summary>
        internal bool Sikeres => Hibak.Count == 0;
    }

    internal sealed class SzallitolevelTorlesEredmeny
    {
        internal string Uzenet { get; set; } = "";

        /// <summary>
        /// Defaults to the deletion title, so callers only need to set it for a different caption.
        /// </summary>
        internal string Cim { get; set; } = "Szállítólevél törlése";

        internal bool Sikeres { get; set; }

        internal bool Hiba { get; set; }
    }

    /// <summary>
    /// None of these delegates is checked for null here, so any callback that a consumer invokes
    /// must be assigned first.
    /// </summary>
    internal sealed class SzallitolevelMentesCallbackok
    {
        public Action<string, string, SzallitolevelMentesUzenetTipus> UzenetMegjelenitese { get; set; }

        public Func<string, string, bool> IgenNemKerdes { get; set; }

        public Action AdatbazisMentese { get; set; }

        public Action HibaUtaniFrissites { get; set; }

        public Action Frissites { get; set; }

        public Action Befejezes { get; set; }
    }

    internal sealed record SzallitolevelForras(
        string Bizonylatszam,
        DateTime Kelt);
}
