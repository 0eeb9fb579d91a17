/*
 * Pairs a receipt id and NAV key with callbacks that open and save a worksheet view, keeping the
 * opened view in Nezet. Levalaszt detaches a view from its WPF parent so it can be placed
 * elsewhere.
 */
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    internal sealed class NavBevetelezesiMunkalapKapcsolat
    {
        private readonly Func<int, string, FrameworkElement?> megnyitas;
        private readonly Func<bool> mentes;

        public NavBevetelezesiMunkalapKapcsolat(int bevetelezesId, string navKulcs,
            Func<int, string, FrameworkElement?> megnyitas, Func<bool> mentes)
        {
            this.megnyitas = megnyitas;
            this.mentes = mentes;
            BevetelezesId = bevetelezesId;
            NavKulcs = navKulcs;
        }

        internal int BevetelezesId { get; }
        internal string NavKulcs { get; }
        internal FrameworkElement? Nezet { get; private set; }

        internal bool Ment() => mentes();

        internal bool Megnyit()
        {
            var nezet = megnyitas(BevetelezesId, NavKulcs);
            // A failed open leaves any previously stored view unchanged.
            if (nezet is null) return false;
            Nezet = nezet;
            return true;
        }

        internal static void Levalaszt(FrameworkElement nezet)
        {
            // The close callback is cleared before detaching.
            if (nezet is NavBejovoSzamlakNezet szamlanezet)
                szamlanezet.BeallitMunkalapBezarast(null);
            // Only Decorator, ContentControl and Panel parents are handled; a view under any other
            // parent stays attached.
            switch (nezet?.Parent)
            {
                case Decorator decorator:
                    decorator.Child = null;
                    break;
                case ContentControl wrapper:
                    wrapper.Content = null;
                    break;
                case Panel panel:
                    panel.Children.Remove(nezet);
                    break;
            }
        }
    }
}
