/*
 * A single correction item row bound to WPF. Setting Mennyiseg, NettoEgysegar or BruttoEgysegar
 * raises PropertyChanged for that property and for each line total it feeds. The totals are
 * recomputed on every read through PenzugyiErtekKezelo.HivatalosSorOsszeg and are never stored.
 * The VAT flag and labels are derived on read through AfaJellegKezelo, and the remaining
 * properties are plain and raise no notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Bizonylatkorrekcióban felvett vagy módosított tételsor.
    /// </summary>
    public sealed class BizonylatKorrekcioTetel : INotifyPropertyChanged
    {
        private decimal _mennyiseg;
        private decimal _nettoEgysegar;
        private decimal _bruttoEgysegar;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int TermekId { get; set; }

        public string TermekNev { get; set; } = "";

        public string Me { get; set; } = "";

        public decimal Mennyiseg
        {
            get => _mennyiseg;
            set
            {
                // Returning early on an unchanged value suppresses redundant notifications and UI
                // refreshes.
                if (_mennyiseg == value)
                    return;

                _mennyiseg = value;

                Ertesit(nameof(Mennyiseg));
                // Both line totals are computed from Mennyiseg, so both must be announced or bound
                // totals would show stale values.
                Ertesit(nameof(NettoSorOsszeg));
                Ertesit(nameof(BruttoSorOsszeg));
            }
        }

        public decimal Afa { get; set; }

        public string AfaJelleg { get; set; } = "";

        /// <summary>
        /// True only when the normalised value equals "FAD" exactly; the ordinal comparison is
        /// case-sensitive.
        /// </summary>
        public bool ForditottAfa =>
            string.Equals(
                AfaJellegKezelo.Normalizal(AfaJelleg),
                "FAD",
                StringComparison.Ordinal);

        public string AfaFelirat =>
            AfaJellegKezelo.AfaFelirat(Afa, AfaJelleg);

        public decimal NettoEgysegar
        {
            get => _nettoEgysegar;
            set
            {
                if (_nettoEgysegar == value)
                    return;

                _nettoEgysegar = value;

                Ertesit(nameof(NettoEgysegar));
                // The net price feeds only the net total, so BruttoSorOsszeg is not announced
                // here.
                Ertesit(nameof(NettoSorOsszeg));
            }
        }

        public decimal BruttoEgysegar
        {
            get => _bruttoEgysegar;
            set
            {
                if (_bruttoEgysegar == value)
                    return;

                _bruttoEgysegar = value;

                Ertesit(nameof(BruttoEgysegar));
                Ertesit(nameof(BruttoSorOsszeg));
            }
        }

        /// <summary>
        /// The null-conditional call makes this a no-op when nothing is subscribed.
        /// </summary>
        private void Ertesit(string nev)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nev));
        }

        /// <summary>
        /// JellegFelirat is derived from this value, but neither raises PropertyChanged when it is
        /// set.
        /// </summary>
        public bool Arkulonbozet { get; set; }

        public string JellegFelirat => Arkulonbozet ? "Árkülönbözet" : "Mennyiség";

        /// <summary>
        /// Computed on each read, for example quantity 2 and net unit price 150 are passed to
        /// HivatalosSorOsszeg as (2, 150).
        /// </summary>
        public decimal NettoSorOsszeg
            => PenzugyiErtekKezelo.HivatalosSorOsszeg(Mennyiseg, NettoEgysegar);

        public decimal BruttoSorOsszeg
            => PenzugyiErtekKezelo.HivatalosSorOsszeg(Mennyiseg, BruttoEgysegar);
    }
}
