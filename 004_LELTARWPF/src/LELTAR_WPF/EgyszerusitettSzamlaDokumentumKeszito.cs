/*
 * Builds the WPF visual for a simplified invoice printed on an 80 mm receipt roll. The data is
 * checked first, including the VAT rate of every item, so bad input fails before any element is
 * created. After that a vertical panel is filled in a fixed order: issuer, title, identifiers,
 * buyer, item grid, VAT summaries, totals and payment details. The item grid's three column widths
 * are measured once from the header and all item texts. The header and every row then reuse those
 * widths, so the numbers line up and never wrap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    internal static class EgyszerusitettSzamlaDokumentumKeszito
    {
        /// <summary>
        /// Left and right paper margin in millimetres; it is converted to DIPs and subtracted twice
        /// from the full width to get the content width.
        /// </summary>
        private const double OldalsoMargoMillimeter = 1.5;
        /// <summary>
        /// Bottom padding in millimetres, so the last printed line clears the printer's cutting
        /// point.
        /// </summary>
        private const double AlsoPapirtovabbitasMillimeter = 10.0;
        /// <summary>
        /// The item font sizes below, in points, are used both for measuring the column widths and
        /// for drawing the texts; if one changes without the other, the measured widths no longer
        /// match what is drawn.
        /// </summary>
        private const double TetelFejlecPont = 7.5;
        private const double TetelTermekPont = 9.0;
        private const double TetelMennyisegPont = 9.0;
        private const double TetelEgysegarPont = 9.0;
        private const double TetelErtekPont = 9.5;
        /// <summary>
        /// Extra DIPs added to every measured cell text, covering the 2-DIP inner margins that
        /// KeszitRacsSzoveget gives the grid cells.
        /// </summary>
        private const double TetelCellPaddingDip = 4.0;

        /// <summary>
        /// Uses the receipt paper width defined by NyugtaDokumentumKeszito as the full document
        /// width.
        /// </summary>
        internal static FrameworkElement Keszit(SzamlaMegjelenitesiAdatok adatok)
        {
            return Keszit(adatok, NyugtaDokumentumKeszito.PapirSzelessegDip);
        }

        internal static FrameworkElement Keszit(SzamlaMegjelenitesiAdatok adatok, double teljesSzelessegDip)
        {
            // Validation runs before the width checks, so invalid data is reported even when the
            // width is also wrong.
            Ellenoriz(adatok);
            if (teljesSzelessegDip <= 0 || double.IsNaN(teljesSzelessegDip))
            {
                throw new ArgumentOutOfRangeException(nameof(teljesSzelessegDip));
            }

            // Example: 1.5 mm gives about 5.67 DIP; with a 300 DIP paper width the content is
            // about 300 − 11.34 = 288.66 DIP.
            double oldalsoMargo = MillimeterDipre(OldalsoMargoMillimeter);
            double tartalomSzelesseg = teljesSzelessegDip - 2 * oldalsoMargo;
            if (tartalomSzelesseg <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(teljesSzelessegDip));
            }

            // The white border carries the side margins, 3 mm at the top and the bottom feed; its
            // child panel gets exactly the remaining content width.
            Border dokumentum = new Border
            {
                Width = teljesSzelessegDip,
                Background = UjEcset(Colors.White),
                Padding = new Thickness(
                    oldalsoMargo,
                    MillimeterDipre(3.0),
                    oldalsoMargo,
                    MillimeterDipre(AlsoPapirtovabbitasMillimeter)),
                Child = KeszitTartalmat(adatok, tartalomSzelesseg)
            };

            // The finished border is passed to NyugtaDokumentumKeszito.MerEsRendez with the full
            // width before it is returned to the caller.
            NyugtaDokumentumKeszito.MerEsRendez(dokumentum, teljesSzelessegDip);
            return dokumentum;
        }

        /// <summary>
        /// Exposes the quantity formatting used in the item grid and its width measurement,
        /// delegating to the receipt builder.
        /// </summary>
        internal static string FormazMennyiseget(decimal mennyiseg, string mertekegyseg)
        {
            return NyugtaDokumentumKeszito.FormazMennyiseget(mennyiseg, mertekegyseg);
        }

        /// <summary>
        /// Item amounts have no currency suffix, unlike FormazPenzFt, which keeps the grid columns
        /// narrow.
        /// </summary>
        internal static string FormazTetelPenzErteket(decimal ertek)
        {
            return PenzugyiErtekKezelo.FormazMegjelenitesre(ertek);
        }

        /// <summary>
        /// Throws InvalidOperationException for any rate that AfaGyujto(decimal) does not map.
        /// </summary>
        internal static string AfaGyujtoKod(decimal afa)
        {
            return AfaGyujto(afa).Kod;
        }

        internal static string BenneFoglaltAfaFelirat(decimal afa)
        {
            return AfaGyujto(afa).BenneFoglaltSzazalekFelirat;
        }

        /// <summary>
        /// Checks all preconditions for building the invoice: data must not be null, must pass the
        /// 80 mm output path check, and must have at least one item.
        /// </summary>
        private static void Ellenoriz(SzamlaMegjelenitesiAdatok adatok)
        {
            if (adatok == null)
            {
                throw new ArgumentNullException(nameof(adatok));
            }

            SzamlaKimenetiUtKezelo.Ellenoriz(adatok, SzamlaKimenetiUt.Blokk80Mm);
            if (adatok.Tetelek.Count == 0)
            {
                throw new InvalidOperationException("Az egyszerűsített számlának nincs tétele.");
            }

            // Resolving each item's VAT code here makes an unsupported rate or a null item throw
            // now, instead of partway through building the visual tree.
            foreach (BizonylatTetelElem tetel in adatok.Tetelek)
            {
                AfaGyujto(tetel);
            }
        }

        /// <summary>
        /// Adds every section as a child of one fixed-width panel, top to bottom. The order of the
        /// Add calls is the printed order.
        /// </summary>
        private static StackPanel KeszitTartalmat(SzamlaMegjelenitesiAdatok adatok, double tartalomSzelessegDip)
        {
            StackPanel panel = new StackPanel
            {
                Width = tartalomSzelessegDip,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            HozzaadHaVan(panel, adatok.KibocsatoNev, PontDipre(12), FontWeights.Bold, TextAlignment.Center, 0);
            HozzaadHaVan(panel, adatok.KibocsatoCim, PontDipre(8.5), FontWeights.Normal, TextAlignment.Center, 1);
            // An empty string makes HozzaadHaVan skip the line, so a missing tax number leaves no
            // "Adószám:" label behind.
            HozzaadHaVan(panel, string.IsNullOrWhiteSpace(adatok.KibocsatoAdoszam) ? "" : "Adószám: " + adatok.KibocsatoAdoszam,
                PontDipre(9), FontWeights.SemiBold, TextAlignment.Center, 1);
            HozzaadHaVan(panel, adatok.KibocsatoKapcsolat, PontDipre(8), FontWeights.Normal, TextAlignment.Center, 1);

            panel.Children.Add(KeszitElvalasztot(7, 7));
            // In the NAV data view the title is fixed; otherwise "EGYSZERŰSÍTETT " is put in front
            // of the document's own title.
            panel.Children.Add(KeszitSzoveget(adatok.NavAdatNezet ? "EGYSZERŰSÍTETT SZÁMLA" : "EGYSZERŰSÍTETT " + adatok.DokumentumCim,
                PontDipre(12), FontWeights.Bold, TextAlignment.Center, TextWrapping.Wrap, new Thickness(0)));
            if (adatok.NavAdatNezet)
            {
                HozzaadHaVan(panel, "NAV-ADATOK", PontDipre(9), FontWeights.SemiBold, TextAlignment.Center, 1);
            }
            // Correction invoices show the original invoice label and the correction sequence
            // number; the extra heading appears only in the NAV view.
            if (adatok.KorrekciosBizonylat)
            {
                if (adatok.NavAdatNezet)
                {
                    HozzaadHaVan(panel, "Korrekciós számlaadatok", PontDipre(9), FontWeights.Bold,
                    TextAlignment.Center, 1);
                }
                panel.Children.Add(KeszitKulcsErtekSort("Eredeti számla:", adatok.EredetiBizonylatFelirat));
                panel.Children.Add(KeszitKulcsErtekSort("Korrekció sorszáma:",
                    adatok.KorrekcioSorszam.ToString(CultureInfo.InvariantCulture)));
            }
            panel.Children.Add(KeszitKulcsErtekSort("Számlaszám:", adatok.AzonositoFelirat));
            // The custom format puts literal colons between the year, month and day.
            panel.Children.Add(KeszitKulcsErtekSort("Kibocsátás:", adatok.KibocsatasDatum.ToString("yyyy':'MM':'dd")));
            panel.Children.Add(KeszitKulcsErtekSort("Teljesítés:", adatok.TeljesitesDatum.ToString("yyyy':'MM':'dd")));

            panel.Children.Add(KeszitElvalasztot(5, 4));
            panel.Children.Add(KeszitSzoveget("Vevő", PontDipre(8), FontWeights.Bold, TextAlignment.Left, TextWrapping.NoWrap,
                new Thickness(0, 0, 0, 1)));
            HozzaadHaVan(panel, adatok.VevoNev, PontDipre(TetelErtekPont), FontWeights.SemiBold, TextAlignment.Left, 0);
            HozzaadHaVan(panel, adatok.VevoCim, PontDipre(8.5), FontWeights.Normal, TextAlignment.Left, 1);
            HozzaadHaVan(panel, string.IsNullOrWhiteSpace(adatok.VevoAdoszam) ? "" : "Adószám: " + adatok.VevoAdoszam,
                PontDipre(8.5), FontWeights.SemiBold, TextAlignment.Left, 1);
            HozzaadHaVan(panel, string.IsNullOrWhiteSpace(adatok.VevoCsoporttagAdoszam) ? "" : "Csoporttag adószáma: " + adatok.VevoCsoporttagAdoszam,
                PontDipre(8.5), FontWeights.Normal, TextAlignment.Left, 1);

            if (adatok.ForditottAdozasFejlec)
            {
                panel.Children.Add(KeszitElvalasztot(5, 4));
                panel.Children.Add(KeszitSzoveget("FORDÍTOTT ADÓZÁS", PontDipre(10), FontWeights.Bold, TextAlignment.Center,
                    TextWrapping.NoWrap, new Thickness(0, 0, 0, 2)));
            }

            // Widths are computed before the header is added because the header and every item row
            // must share the same three column widths; this throws if the content width is too
            // small.
            TetelOszlopSzelessegek oszlopok =
                KiszamitTetelOszlopSzelessegeket(adatok.Tetelek, tartalomSzelessegDip);

            panel.Children.Add(KeszitElvalasztot(6, 4));
            panel.Children.Add(KeszitTetelFejlecet(oszlopok));
            panel.Children.Add(KeszitElvalasztot(3, 3));
            foreach (BizonylatTetelElem tetel in adatok.Tetelek)
            {
                panel.Children.Add(KeszitTetelSort(tetel, oszlopok));
            }

            panel.Children.Add(KeszitElvalasztot(5, 5));
            // The NAV view lists the VAT summaries supplied with the data as they are; otherwise
            // the summaries are recomputed from the items and sorted by code.
            foreach (AfaGyujtoOsszesites osszesites in adatok.NavAdatNezet
                ? KeszitNavAfaGyujtoOsszesiteseket(adatok.AfaOsszesitesek)
                : KeszitAfaGyujtoOsszesiteseket(adatok.Tetelek))
            {
                panel.Children.Add(KeszitKulcsErtekSort(osszesites.Kod + " – " + osszesites.BenneFoglaltSzazalekFelirat + ":",
                    FormazPenzFt(osszesites.BruttoOsszeg), PontDipre(9), FontWeights.SemiBold));
            }

            panel.Children.Add(KeszitKulcsErtekSort("ÖSSZESEN:", FormazPenzFt(adatok.BruttoVegosszeg),
                PontDipre(11), FontWeights.Bold));
            // Correction payment rows appear only when both the corrected full gross total and the
            // previously paid amount are present.
            bool korrekciosFizetessel = adatok.KorrekcioTeljesBrutto.HasValue &&
                adatok.KorrekcioKorabbanFizetett.HasValue;
            if (korrekciosFizetessel)
            {
                decimal modositottTeljesBrutto = adatok.KorrekcioTeljesBrutto.Value;
                panel.Children.Add(KeszitKulcsErtekSort("Módosított teljes bruttó:",
                    FormazPenzFt(modositottTeljesBrutto), PontDipre(9), FontWeights.Normal));
                // The rounding line is the payable amount from FizetesiSzabalyok for this gross
                // total and payment method, minus the gross total itself.
                panel.Children.Add(KeszitKulcsErtekSort("Kerekítés:", FormazPenzFt(FizetesiSzabalyok.KiszamitFizetendoOsszeget(
                    modositottTeljesBrutto,
                    adatok.FizetesiMod) - modositottTeljesBrutto), PontDipre(9), FontWeights.Normal));
                panel.Children.Add(KeszitKulcsErtekSort("Korábban ténylegesen fizetett:",
                    FormazPenzFt(adatok.KorrekcioKorabbanFizetett.Value), PontDipre(9), FontWeights.Normal));
            }
            // The payable line is left out in the NAV view. Otherwise it appears when correction
            // payment data exists or when the payable amount differs from the gross total; a
            // negative amount is labelled as change given back.
            if (!adatok.NavAdatNezet && (korrekciosFizetessel || adatok.FizetendoOsszeg != adatok.BruttoVegosszeg))
            {
                Grid fizetendoSor = KeszitKulcsErtekSort(
                    adatok.FizetendoOsszeg < 0 ? "VISSZAJÁRÓ:" : "FIZETENDŐ:",
                    FormazPenzFt(adatok.FizetendoOsszeg), PontDipre(11), FontWeights.Bold);
                fizetendoSor.Margin = new Thickness(0, PontDipre(6), 0, 0);
                panel.Children.Add(fizetendoSor);
            }

            panel.Children.Add(KeszitKulcsErtekSort("Fizetési mód:", FizetesiModFelirat(adatok.FizetesiMod),
                PontDipre(9), FontWeights.SemiBold));
            panel.Children.Add(KeszitKulcsErtekSort("Fizetési határidő:", adatok.FizetesiHataridoFelirat,
                PontDipre(9), FontWeights.Normal));
            // The bank account label and value are printed as two separate lines, and only when an
            // account is set.
            if (!string.IsNullOrWhiteSpace(adatok.KibocsatoBankszamla))
            {
                HozzaadHaVan(panel, "Bankszámlaszám:", PontDipre(9), FontWeights.Normal,
                    TextAlignment.Left, 4);
                HozzaadHaVan(panel, adatok.KibocsatoBankszamla, PontDipre(9), FontWeights.SemiBold,
                    TextAlignment.Left, 0);
            }
            // The NAV view ends with a note that the data was read back from NAV and that the
            // actual payment data is unknown.
            if (adatok.NavAdatNezet)
            {
                HozzaadHaVan(panel, "NAV-ból visszaolvasott adatok; nem az eredeti számlakép. A tényleges fizetés adatai nem ismertek.",
                    PontDipre(8), FontWeights.Normal, TextAlignment.Center, 4);
            }

            return panel;
        }

        /// <summary>
        /// The header grid is wrapped in a panel so that it has the same outer structure and width
        /// as an item row.
        /// </summary>
        private static StackPanel KeszitTetelFejlecet(TetelOszlopSzelessegek oszlopok)
        {
            StackPanel fejlecKeszlet = new StackPanel { Width = oszlopok.TeljesSzelesseg };
            Grid racs = UjTetelRacs(oszlopok);
            racs.Margin = new Thickness(0, 1, 0, 0);
            racs.Children.Add(KeszitRacsSzoveget("MENNYISÉG", 0, PontDipre(TetelFejlecPont), FontWeights.Bold));
            racs.Children.Add(KeszitRacsSzoveget("EGYSÉGÁR", 1, PontDipre(TetelFejlecPont), FontWeights.Bold));
            racs.Children.Add(KeszitRacsSzoveget("ÉRTÉK/GY", 2, PontDipre(TetelFejlecPont), FontWeights.Bold));
            fejlecKeszlet.Children.Add(racs);
            return fejlecKeszlet;
        }

        /// <summary>
        /// Each item takes two lines: the product name wraps across the full width, and below it
        /// quantity, unit price and value sit in the shared three-column grid.
        /// </summary>
        private static StackPanel KeszitTetelSort(BizonylatTetelElem tetel, TetelOszlopSzelessegek oszlopok)
        {
            StackPanel sor = new StackPanel
            {
                Width = oszlopok.TeljesSzelesseg,
                Margin = new Thickness(0, 2, 0, 4)
            };

            TextBlock termekNev = KeszitSzoveget(ErtekVagyVonas(tetel.TermekNev), PontDipre(TetelTermekPont),
                FontWeights.Normal, TextAlignment.Left, TextWrapping.Wrap, new Thickness(0));
            termekNev.Width = oszlopok.TeljesSzelesseg;
            sor.Children.Add(termekNev);

            Grid racs = UjTetelRacs(oszlopok);
            racs.Margin = new Thickness(0, 1, 0, 0);
            racs.Children.Add(KeszitRacsSzoveget(FormazMennyiseget(tetel.Mennyiseg, tetel.Me), 0,
                PontDipre(TetelMennyisegPont), FontWeights.Normal));
            racs.Children.Add(KeszitRacsSzoveget(FormazTetelPenzErteket(tetel.BruttoEgysegar), 1,
                PontDipre(TetelEgysegarPont), FontWeights.Normal));
            // The non-breaking space keeps the amount and its VAT code together; this exact text
            // is also what the width measurement uses.
            racs.Children.Add(KeszitRacsSzoveget(FormazTetelPenzErteket(tetel.BruttoSorOsszeg) + "\u00A0" + AfaGyujto(tetel).Kod,
                2, PontDipre(TetelErtekPont), FontWeights.SemiBold));
            sor.Children.Add(racs);
            return sor;
        }

        /// <summary>
        /// Each column starts at its bold header width plus padding and grows to fit the widest
        /// item text in that column. The space left over is shared equally among the three columns.
        /// Example: needs of 40, 38 and 36 with 270 available leave 156, so 52 is added to each,
        /// giving 92, 90 and 88.
        /// </summary>
        private static TetelOszlopSzelessegek KiszamitTetelOszlopSzelessegeket(
            IList<BizonylatTetelElem> tetelek, double tartalomSzelessegDip)
        {
            double mennyisegSzelesseg = MerSzovegSzelesseget("MENNYISÉG", PontDipre(TetelFejlecPont),
                FontWeights.Bold) + TetelCellPaddingDip;
            double egysegarSzelesseg = MerSzovegSzelesseget("EGYSÉGÁR", PontDipre(TetelFejlecPont), FontWeights.Bold)
                + TetelCellPaddingDip;
            double erteksorSzelesseg = MerSzovegSzelesseget("ÉRTÉK/GY", PontDipre(TetelFejlecPont),
                FontWeights.Bold) + TetelCellPaddingDip;

            foreach (BizonylatTetelElem tetel in tetelek)
            {
                mennyisegSzelesseg = Math.Max(mennyisegSzelesseg, MerSzovegSzelesseget(
                    FormazMennyiseget(tetel.Mennyiseg, tetel.Me), PontDipre(TetelMennyisegPont),
                    FontWeights.Normal) + TetelCellPaddingDip);
                egysegarSzelesseg = Math.Max(egysegarSzelesseg, MerSzovegSzelesseget(
                    FormazTetelPenzErteket(tetel.BruttoEgysegar), PontDipre(TetelEgysegarPont),
                    FontWeights.Normal) + TetelCellPaddingDip);
                erteksorSzelesseg = Math.Max(erteksorSzelesseg, MerSzovegSzelesseget(
                    FormazTetelPenzErteket(tetel.BruttoSorOsszeg) + "\u00A0" + AfaGyujto(tetel).Kod, PontDipre(TetelErtekPont),
                    FontWeights.SemiBold) + TetelCellPaddingDip);
            }

            double igenySzelesseg = mennyisegSzelesseg + egysegarSzelesseg + erteksorSzelesseg;
            // The columns never wrap, so an item that doesn't fit stops the whole document with an
            // exception instead of being cut off.
            if (igenySzelesseg > tartalomSzelessegDip)
            {
                throw new InvalidOperationException(
                    "A blokknyomtató tényleges nyomtatható szélessége nem elegendő az egyszerűsített számla olvasható, törésmentes számoszlopaihoz.");
            }

            double megmaradtSzelesseg = tartalomSzelessegDip - igenySzelesseg;
            double szelessegMegosztasa = megmaradtSzelesseg / 3.0;
            return new TetelOszlopSzelessegek(tartalomSzelessegDip,
                mennyisegSzelesseg + szelessegMegosztasa,
                egysegarSzelesseg + szelessegMegosztasa,
                erteksorSzelesseg + szelessegMegosztasa);
        }

        /// <summary>
        /// The grid is given the total width plus three fixed columns in quantity, unit price,
        /// value order; column indexes 0–2 in KeszitRacsSzoveget follow this order.
        /// </summary>
        private static Grid UjTetelRacs(TetelOszlopSzelessegek oszlopok)
        {
            Grid racs = new Grid { Width = oszlopok.TeljesSzelesseg };
            racs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oszlopok.Mennyiseg) });
            racs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oszlopok.Egysegar) });
            racs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oszlopok.ErtekGy) });
            return racs;
        }

        /// <summary>
        /// Cell texts are right-aligned and never wrap. Only inner edges get a 2-DIP margin (left
        /// margin on columns 1 and 2, right margin on columns 0 and 1), so the outer edges touch
        /// the paper margin.
        /// </summary>
        private static TextBlock KeszitRacsSzoveget(string szoveg, int oszlop, double betumeret,
            FontWeight betusuly)
        {
            TextBlock elem = KeszitSzoveget(szoveg, betumeret, betusuly, TextAlignment.Right,
                TextWrapping.NoWrap, new Thickness(oszlop == 0 ? 0 : 2, 0, oszlop == 2 ? 0 : 2, 0));
            Grid.SetColumn(elem, oszlop);
            return elem;
        }

        private static Grid KeszitKulcsErtekSort(string kulcs, string ertek)
        {
            return KeszitKulcsErtekSort(kulcs, ertek, PontDipre(8.5), FontWeights.Normal);
        }

        /// <summary>
        /// The key sits in an auto-width column and the value is right-aligned in the star column.
        /// The weight given applies to the key only; the value is always bold.
        /// </summary>
        private static Grid KeszitKulcsErtekSort(string kulcs, string ertek, double betumeret, FontWeight betusuly)
        {
            Grid sor = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            sor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock kulcsElem = KeszitSzoveget(kulcs, betumeret, betusuly, TextAlignment.Left,
                TextWrapping.NoWrap, new Thickness(0, 0, 5, 0));
            TextBlock ertekElem = KeszitSzoveget(ertek, betumeret, FontWeights.Bold, TextAlignment.Right,
                TextWrapping.NoWrap, new Thickness(0));
            Grid.SetColumn(ertekElem, 1);
            sor.Children.Add(kulcsElem);
            sor.Children.Add(ertekElem);
            return sor;
        }

        /// <summary>
        /// Sequence is lazy and keeps the input order; a group whose VAT type is "FAD" gets the
        /// reverse-charge code, and any other group is resolved from its rate, which can throw.
        /// </summary>
        private static IEnumerable<AfaGyujtoOsszesites> KeszitNavAfaGyujtoOsszesiteseket(
            IEnumerable<BizonylatAfaOsszesitoElem> csoportok)
        {
            foreach (BizonylatAfaOsszesitoElem csoport in csoportok)
            {
                AfaGyujtoLeiras gyujto = csoport.AfaJelleg == "FAD"
                    ? new AfaGyujtoLeiras("FAD", "fordított adózás")
                    : AfaGyujto(csoport.Afa);
                yield return new AfaGyujtoOsszesites(gyujto.Kod, gyujto.BenneFoglaltSzazalekFelirat,
                    csoport.BruttoOsszeg);
            }
        }

        /// <summary>
        /// Items are grouped by rate and reverse-charge flag through BizonylatOsszesito, each
        /// group's gross is turned into its official value, and the list is materialised so any
        /// unsupported-rate exception is thrown here.
        /// </summary>
        private static IEnumerable<AfaGyujtoOsszesites> KeszitAfaGyujtoOsszesiteseket(
            IEnumerable<BizonylatTetelElem> tetelek)
        {
            IEnumerable<AfaCsoportOsszesites> csoportok = BizonylatOsszesito.AfaCsoportok(
                tetelek.Select(tetel => new OsszesitendoSor(tetel.Afa, tetel.ForditottAfa,
                    new SorErtekek(tetel.NettoSorOsszeg, tetel.AfaOsszeg, tetel.BruttoSorOsszeg))));

            return csoportok
                .Select(csoport =>
                {
                    AfaGyujtoLeiras gyujto = csoport.ForditottAfa
                    ? new AfaGyujtoLeiras("FAD", "fordított adózás")
                    : AfaGyujto(csoport.AfaSzazalek);

                    return new AfaGyujtoOsszesites(
                        gyujto.Kod,
                        gyujto.BenneFoglaltSzazalekFelirat,
                        PenzugyiErtekKezelo.HivatalosErtek(csoport.Brutto));
                })
                .OrderBy(osszesites => osszesites.Kod)
                .ToList();
        }

        /// <summary>
        /// Reverse-charge items always get "FAD", whatever their rate; other items are resolved
        /// from their rate.
        /// </summary>
        private static AfaGyujtoLeiras AfaGyujto(BizonylatTetelElem tetel)
        {
            if (tetel == null)
            {
                throw new ArgumentNullException(nameof(tetel));
            }

            return tetel.ForditottAfa
                ? new AfaGyujtoLeiras("FAD", "fordított adózás")
                : AfaGyujto(tetel.Afa);
        }

        /// <summary>
        /// Only 0, 5, 18 and 27 percent are mapped. The second string is the share of tax inside
        /// the gross, e.g. 27/127 ≈ 21.26%; any other rate throws with the rate in Hungarian number
        /// format.
        /// </summary>
        private static AfaGyujtoLeiras AfaGyujto(decimal afa)
        {
            if (afa == 0m)
            {
                return new AfaGyujtoLeiras("0%", "0%");
            }
            if (afa == 5m)
            {
                return new AfaGyujtoLeiras("A", "4,76%");
            }
            if (afa == 18m)
            {
                return new AfaGyujtoLeiras("B", "15,25%");
            }
            if (afa == 27m)
            {
                return new AfaGyujtoLeiras("C", "21,26%");
            }

            throw new InvalidOperationException("A " + afa.ToString("#,0.############################",
                CultureInfo.GetCultureInfo("hu-HU")) + "%-os áfakulcshoz nincs jóváhagyott egyszerűsített számla-gyűjtőkód.");
        }

        /// <summary>
        /// Holds the total width and the three final column widths; together they are the single
        /// layout shared by the header and every row.
        /// </summary>
        private sealed class TetelOszlopSzelessegek
        {
            internal TetelOszlopSzelessegek(double teljesSzelesseg, double mennyiseg,
                double egysegar, double ertekGy)
            {
                TeljesSzelesseg = teljesSzelesseg;
                Mennyiseg = mennyiseg;
                Egysegar = egysegar;
                ErtekGy = ertekGy;
            }

            internal double TeljesSzelesseg { get; }
            internal double Mennyiseg { get; }
            internal double Egysegar { get; }
            internal double ErtekGy { get; }
        }

        /// <summary>
        /// A VAT code together with its label for the share included in the gross amount.
        /// </summary>
        private sealed class AfaGyujtoLeiras
        {
            internal AfaGyujtoLeiras(string kod, string benneFoglaltSzazalekFelirat)
            {
                Kod = kod;
                BenneFoglaltSzazalekFelirat = benneFoglaltSzazalekFelirat;
            }

            internal string Kod { get; }
            internal string BenneFoglaltSzazalekFelirat { get; }

            /// <summary>
            /// Two descriptions are equal when their codes match ordinally; the label is not
            /// compared.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is AfaGyujtoLeiras masik && string.Equals(Kod, masik.Kod, StringComparison.Ordinal);
            }

            public override int GetHashCode()
            {
                return Kod.GetHashCode(StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// One summary line: code, included-share label and gross amount.
        /// </summary>
        private sealed class AfaGyujtoOsszesites
        {
            internal AfaGyujtoOsszesites(string kod, string benneFoglaltSzazalekFelirat, decimal bruttoOsszeg)
            {
                Kod = kod;
                BenneFoglaltSzazalekFelirat = benneFoglaltSzazalekFelirat;
                BruttoOsszeg = bruttoOsszeg;
            }

            internal string Kod { get; }
            internal string BenneFoglaltSzazalekFelirat { get; }
            internal decimal BruttoOsszeg { get; }
        }

        /// <summary>
        /// Maps the three known payment method codes, ignoring case, to accented display text; any
        /// other value is shown trimmed, or as a dash when blank.
        /// </summary>
        private static string FizetesiModFelirat(string fizetesiMod)
        {
            if (string.Equals(fizetesiMod, "keszpenz", StringComparison.OrdinalIgnoreCase))
            {
                return "készpénz";
            }
            if (string.Equals(fizetesiMod, "bankkartya", StringComparison.OrdinalIgnoreCase))
            {
                return "bankkártya";
            }
            if (string.Equals(fizetesiMod, "atutalas", StringComparison.OrdinalIgnoreCase))
            {
                return "átutalás";
            }

            return ErtekVagyVonas(fizetesiMod);
        }

        /// <summary>
        /// The non-breaking space keeps the amount and "Ft" on the same line.
        /// </summary>
        private static string FormazPenzFt(decimal ertek)
        {
            return PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + "\u00A0Ft";
        }

        /// <summary>
        /// Uses the Arial typeface that KeszitSzoveget uses for drawing, with a pixels-per-DIP
        /// value of 1. The result is rounded up to whole DIPs, e.g. 37.2 becomes 38, so columns err
        /// on the wide side.
        /// </summary>
        private static double MerSzovegSzelesseget(string szoveg, double betumeretDip, FontWeight betusuly)
        {
            FormattedText formatum = new FormattedText(
                szoveg ?? "",
                CultureInfo.GetCultureInfo("hu-HU"),
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Arial"), FontStyles.Normal, betusuly, FontStretches.Normal),
                betumeretDip,
                UjEcset(Colors.Black),
                1.0);
            return Math.Ceiling(formatum.WidthIncludingTrailingWhitespace);
        }

        /// <summary>
        /// A 1-DIP black horizontal line with the given space above and below it.
        /// </summary>
        private static Border KeszitElvalasztot(double felsoMargo, double alsoMargo)
        {
            return new Border
            {
                Height = 1,
                Background = UjEcset(Colors.Black),
                Margin = new Thickness(0, felsoMargo, 0, alsoMargo)
            };
        }

        /// <summary>
        /// Adds a wrapping text line only when the text contains something other than whitespace,
        /// so optional fields disappear entirely.
        /// </summary>
        private static void HozzaadHaVan(Panel cel, string szoveg, double betumeret, FontWeight betusuly,
            TextAlignment igazitas, double felsoMargo)
        {
            if (!string.IsNullOrWhiteSpace(szoveg))
            {
                cel.Children.Add(KeszitSzoveget(szoveg, betumeret, betusuly, igazitas, TextWrapping.Wrap,
                    new Thickness(0, felsoMargo, 0, 0)));
            }
        }

        /// <summary>
        /// Every text in the document uses black Arial; null text is shown as empty.
        /// </summary>
        private static TextBlock KeszitSzoveget(string szoveg, double betumeret, FontWeight betusuly,
            TextAlignment igazitas, TextWrapping tores, Thickness margo)
        {
            return new TextBlock
            {
                Text = szoveg ?? "",
                FontFamily = new FontFamily("Arial"),
                FontSize = betumeret,
                FontWeight = betusuly,
                Foreground = UjEcset(Colors.Black),
                TextAlignment = igazitas,
                TextWrapping = tores,
                Margin = margo
            };
        }

        /// <summary>
        /// Blank values are shown as an em dash; other values are trimmed.
        /// </summary>
        private static string ErtekVagyVonas(string ertek)
        {
            return string.IsNullOrWhiteSpace(ertek) ? "—" : ertek.Trim();
        }

        private static double PontDipre(double pont)
        {
            return NyugtaDokumentumKeszito.PontDipre(pont);
        }

        /// <summary>
        /// WPF uses 96 DIPs per inch and an inch is 25.4 mm; for example, 10 mm is about 37.8 DIP.
        /// </summary>
        private static double MillimeterDipre(double millimeter)
        {
            return millimeter * 96.0 / 25.4;
        }

        /// <summary>
        /// Each call returns a new brush, so no brush instance is shared between elements.
        /// </summary>
        private static SolidColorBrush UjEcset(Color szin)
        {
            return new SolidColorBrush(szin);
        }
    }
}
