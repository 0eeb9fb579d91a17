/*
 * Holds one mapping from an Excel source column to a receiving field. Only a change of target
 * field raises PropertyChanged. ExcelBevetelezesForras holds the source column names and row cell
 * lists.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace LELTAR_WPF
{
    internal sealed class ExcelBevetelezesOszlopMapping : INotifyPropertyChanged
    {
        private ExcelBevetelezesMezo _celMezo;

        internal int ForrasIndex { get; set; }
        internal string ForrasNev { get; set; } = "";
        internal string Minta { get; set; } = "";
        internal ExcelBevetelezesMezo CelMezo
        {
            get => _celMezo;
            set
            {
                // Assigning the current value raises no event. The other properties never notify
                // at all.
                if (_celMezo == value) return;
                _celMezo = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CelMezo)));
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
    }
    
    internal sealed class ExcelBevetelezesForras
    {
        internal List<string> OszlopNevek { get; } = new();
        internal List<IList<string>> Sorok { get; } = new();
    }
}
