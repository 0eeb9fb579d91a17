/*
 * Geometry helpers that keep an inner window's rectangle within a work area: Beilleszt fits a
 * rectangle inside it, and Meretez applies an edge drag to a rectangle fitted that way. A work
 * area that is empty or has no positive size turns off the work-area limits, though Meretez still
 * keeps the minimum size.
 */
using System;
using System.Windows;

namespace LELTAR_WPF
{
    /// <summary>Belső ablakok helyzetét és méretét a munkaterületen belül tartja.</summary>
    internal static class BelsoAblakGeometria
    {
        /// <summary>
        /// Shrinks the size to the area first, then clamps the corner so the whole rectangle fits.
        /// For example, a 300×200 rectangle at x=900, in a 1000-wide area starting at 0, moves to
        /// x=700.
        /// </summary>
        internal static Rect Beilleszt(Rect kert,Rect munkaterulet)
        {
            if(munkaterulet.IsEmpty || munkaterulet.Width<=0 || munkaterulet.Height<=0)return kert;
            double szelesseg=Math.Min(kert.Width,munkaterulet.Width),magassag=Math.Min(kert.Height,munkaterulet.Height);
            return new Rect(
                Math.Clamp(kert.Left,munkaterulet.Left,munkaterulet.Left+Math.Max(0,munkaterulet.Width-szelesseg)),
                Math.Clamp(kert.Top,munkaterulet.Top,munkaterulet.Top+Math.Max(0,munkaterulet.Height-magassag)),
                szelesseg,magassag);
        }

        /// <summary>A megadott irányú szélhúzást végzi el; a szemközti szél rögzített marad, a minimális méret és a munkaterület betartásával.</summary>
        internal static Rect Meretez(Rect eredeti,Vector valtozas,string irany,Rect munkaterulet,double minimumSzelesseg,double minimumMagassag)
        {
            eredeti=Beilleszt(eredeti,munkaterulet);
            bool korlatozott=!munkaterulet.IsEmpty && munkaterulet.Width>0 && munkaterulet.Height>0;
            if(korlatozott)
            {
                minimumSzelesseg=Math.Min(minimumSzelesseg,munkaterulet.Width);
                minimumMagassag=Math.Min(minimumMagassag,munkaterulet.Height);
            }
            double bal=eredeti.Left,felso=eredeti.Top,jobb=eredeti.Right,also=eredeti.Bottom;
            // A minimális méret nem lehet nagyobb, mint a rögzített szél és a munkaterület széle közti távolság.
            if(korlatozott)
            {
                minimumSzelesseg=Math.Min(minimumSzelesseg,irany.Contains("Bal") ? jobb-munkaterulet.Left : munkaterulet.Right-bal);
                minimumMagassag=Math.Min(minimumMagassag,irany.Contains("Felso") ? also-munkaterulet.Top : munkaterulet.Bottom-felso);
            }
            // The direction is matched by substring, so a name containing both "Felso" and "Bal"
            // moves two edges, and "Bal" wins over "Jobb". Example: with the left edge at 100, the
            // right at 500 and a minimum width of 200, a drag of X+350 gives 450, which is clamped
            // to 500-200=300, leaving a width of 200.
            if(irany.Contains("Bal"))bal=Math.Clamp(bal+valtozas.X,korlatozott ? munkaterulet.Left : double.NegativeInfinity,korlatozott ? Math.Max(munkaterulet.Left,jobb-minimumSzelesseg) : jobb-minimumSzelesseg);
            else if(irany.Contains("Jobb"))jobb=Math.Clamp(jobb+valtozas.X,korlatozott ? Math.Min(munkaterulet.Right,bal+minimumSzelesseg) : bal+minimumSzelesseg,korlatozott ? munkaterulet.Right : double.PositiveInfinity);
            if(irany.Contains("Felso"))felso=Math.Clamp(felso+valtozas.Y,korlatozott ? munkaterulet.Top : double.NegativeInfinity,korlatozott ? Math.Max(munkaterulet.Top,also-minimumMagassag) : also-minimumMagassag);
            else if(irany.Contains("Also"))also=Math.Clamp(also+valtozas.Y,korlatozott ? Math.Min(munkaterulet.Bottom,felso+minimumMagassag) : felso+minimumMagassag,korlatozott ? munkaterulet.Bottom : double.PositiveInfinity);
            return new Rect(bal,felso,jobb-bal,also-felso);
        }
    }
}
