/*
 * Sets each column's DisplayIndex to its position in Columns, so a reordered grid returns to
 * creation order; indexes that already match are left alone.
 */
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>A rács oszlopainak megjelenítési sorrendje a létrehozás sorrendjét követi.</summary>
    internal static class TablaOszlopSorrendKezelo
    {
        internal static void RendezOszlopokat(DataGrid racs)
        {
            if (racs == null)
                return;
            for (int i = 0; i < racs.Columns.Count; i++)
            {
                if (racs.Columns[i].DisplayIndex != i)
                    racs.Columns[i].DisplayIndex = i;
            }
        }
    }
}
