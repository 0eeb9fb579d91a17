/*
 * Wraps one receipt list item for a bindable WPF list row, exposing its fields and two link-level
 * flags with change notifications. Frissit swaps in a new item and signals that every property
 * changed. Setting either link flag also refreshes the derived caption KapcsolatFelirat.
 */
namespace LELTAR_WPF
{
    internal sealed class NavBevetelezesListaSor : System.ComponentModel.INotifyPropertyChanged
    {
        private bool kozosKijeloles;
        private bool kapcsolt;
        private bool masodikSzintenKapcsolt;

        public NavBevetelezesListaSor(BevetelezesListaElem bizonylat)
        {
            Bizonylat = bizonylat;
        }

        public BevetelezesListaElem Bizonylat { get; private set; }

        internal void Frissit(BevetelezesListaElem uj)
        {
            Bizonylat = uj;
            // An empty property name tells WPF bindings that all properties changed, which covers
            // every pass-through getter reading Bizonylat.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }

        public int BevetelezesId => Bizonylat.BevetelezesId;
        public string Bizonylatszam => Bizonylat.Bizonylatszam;
        public string Szamlaszam => Bizonylat.Szamlaszam;
        public string BeszallitoNev => Bizonylat.BeszallitoMegjelenitettNev;
        public string Allapot => Bizonylat.Allapot;
        /// <summary>
        /// True only when the item is neither closed (Lezart) nor voided (Ervenytelenitve).
        /// </summary>
        public bool Nyitott => !Bizonylat.Lezart && !Bizonylat.Ervenytelenitve;
        /// <summary>
        /// DateTime.MinValue is shown as null so the column stays empty.
        /// </summary>
        public DateTime? SzamlaKelte
            => Bizonylat.SzamlaKelte == DateTime.MinValue ? null : Bizonylat.SzamlaKelte;
        public DateTime? AruBeerkezese
            => Bizonylat.AruBeerkezese == DateTime.MinValue ? null : Bizonylat.AruBeerkezese;
        public decimal BruttoOsszeg => Bizonylat.BruttoOsszeg;

        public bool KozosKijeloles
        {
            get => kozosKijeloles;
            internal set
            {
                // Unchanged values raise no event, avoiding redundant binding updates.
                if (kozosKijeloles == value) return;
                kozosKijeloles = value;
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(KozosKijeloles)));
            }
        }

        public bool MasodikSzintenKapcsolt
        {
            get => masodikSzintenKapcsolt;
            internal set
            {
                if (masodikSzintenKapcsolt == value) return;
                masodikSzintenKapcsolt = value;
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(MasodikSzintenKapcsolt)));
                // KapcsolatFelirat depends on this flag, so its change is announced too.
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(KapcsolatFelirat)));
            }
        }

        public bool ElsoSzintenKapcsolt
        {
            get => kapcsolt;
            internal set
            {
                if (kapcsolt == value) return;
                kapcsolt = value;
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(ElsoSzintenKapcsolt)));
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(KapcsolatFelirat)));
            }
        }

        /// <summary>
        /// The second-level caption takes precedence when both flags are set; neither flag gives an
        /// empty string.
        /// </summary>
        public string KapcsolatFelirat => masodikSzintenKapcsolt
            ? "2. szinten összekapcsolva"
            : kapcsolt ? "1. szinten összekapcsolva" : "";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
