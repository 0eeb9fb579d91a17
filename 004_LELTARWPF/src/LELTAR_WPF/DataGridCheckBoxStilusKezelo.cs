using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
   /// <summary>
   /// A CheckBox-oszlopok egységes kinézete: közös stílus megjelenítéshez és szerkesztéshez,
   /// csak olvasható oszlopként.
   /// </summary>
   internal static class DataGridCheckBoxStilusKezelo
   {
      internal static void Alkalmaz(DataGridColumn oszlop)
      {
         // Other column types are left unchanged, so every column can be passed here.
         if (oszlop is not DataGridCheckBoxColumn checkBoxOszlop)
            return;

         var stilus = UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus");
         checkBoxOszlop.ElementStyle = stilus;
         // Reusing the style keeps the checkbox looking the same in edit mode.
         checkBoxOszlop.EditingElementStyle = stilus;
         checkBoxOszlop.IsReadOnly = true;
      }
   }
}
