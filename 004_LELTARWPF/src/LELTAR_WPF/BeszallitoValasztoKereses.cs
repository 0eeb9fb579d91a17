/*
 * Adds type-ahead selection to a ComboBox. Characters typed within one second of each other build
 * up a prefix, and the first item whose displayed or full name starts with it is selected, both
 * sides normalized by TablaKeresesKezelo.PartnerNevKeresesiErteke. The typed text lives in the
 * closures and resets when focus is lost.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>beszállító választó gyorskeresése a beírt névkezdet alapján</summary>
    internal static class BeszallitoValasztoKereses
    {
        internal static void Csatol<T>(ComboBox valaszto,Func<T,string> teljesNev,Func<T,string> megjelenitettNev) where T:class
        {
            // Két vagy több betűnyi billentyűsorozat egy partnert jelöl: így a szokványos egy betűre ugrás nem kerül versenybe a kereséssel.
            valaszto.IsTextSearchEnabled=false;
            string beirt="";
            long utolso=0;
            valaszto.LostKeyboardFocus+=(_,_)=>beirt="";
            valaszto.TextInput+=(_,e)=>
            {
                if(string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))return;
                long most=Environment.TickCount64;
                // If the longer prefix matches nothing, the new character is tried alone, so a
                // failing "ko" falls back to "o"; if both fail, the buffer is cleared.
                var proba=most-utolso<=1000 ? beirt+e.Text : e.Text;
                utolso=most;
                if(!Talal(proba) && !Talal(e.Text))beirt="";
                e.Handled=true;
            };
            bool Talal(string szoveg){
                string minta=TablaKeresesKezelo.PartnerNevKeresesiErteke(szoveg);
                if(minta.Length==0)return false;
                bool Szamit(string nev)=>TablaKeresesKezelo.PartnerNevKeresesiErteke(nev).StartsWith(minta,StringComparison.CurrentCultureIgnoreCase);
                var cel=valaszto.Items.OfType<T>().FirstOrDefault(ertek=>Szamit(megjelenitettNev(ertek)) || Szamit(teljesNev(ertek)));
                if(cel==null)return false;
                valaszto.SelectedItem=cel;beirt=szoveg;return true;
            }
        }
    }
}
