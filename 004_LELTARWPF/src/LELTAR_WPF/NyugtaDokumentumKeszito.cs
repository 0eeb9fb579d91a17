/*
 * Builds a WPF visual tree for an 80 mm receipt from a NyugtaMegjelenitesiAdatok object and lays
 * it out so it ends up with a fixed width and height. Keszit wraps the content in a white Border
 * with side margins and a bottom blank strip. KeszitTartalmat stacks the issuer header, key-value
 * rows, the item table and the totals. MerEsRendez then measures and arranges the tree at the
 * requested width. The item table's three numeric columns are sized once by
 * KiszamitTetelOszlopSzelessegeket, and the header and every item row reuse those widths so the
 * columns line up.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR_WPF
{
    internal static class NyugtaDokumentumKeszito
    {
        /// <summary>
        /// 80 mm converts to about 302.36 DIP; subtracting the 1.5 mm side margin twice (about
        /// 11.34 DIP) leaves roughly 291.02 DIP for content.
        /// </summary>
        internal const double PapirSzelessegMillimeter = 80.0;
        internal const double OldalsoMargoMillimeter = 1.5;
        /// <summary>
        /// Bottom padding of the outer frame: 10 mm, about 37.8 DIP of blank paper after the
        /// closing line.
        /// </summary>
        internal const double AlsoPapirtovabbitasMillimeter = 10.0;
        /// <summary>
        /// Subtracted from the usable width in KiszamitBiztonsagosNyomtathatoSzelesseget; 1 mm is
        /// about 3.78 DIP.
        /// </summary>
        internal const double NyomtatasiBiztonsagiMargoMillimeter = 1.0;
        /// <summary>
        /// Fallback printable width when the driver reports none. Its value 72 is also the divisor
        /// in PontDipre.
        /// </summary>
        internal const double AlapertelmezettNyomtathatoSzelessegMillimeter = 72.0;
        /// <summary>
        /// Item-table font sizes in points, converted through PontDipre; for example, 9 pt becomes
        /// 12 DIP and 7.5 pt becomes 10 DIP.
        /// </summary>
        private const double TetelFejlecPont = 7.5;
        private const double TetelTermekPont = 9.0;
        private const double TetelMennyisegPont = 9.0;
        private const double TetelEgysegarPont = 9.0;
        private const double TetelErtekPont = 9.5;
        /// <summary>
        /// Added to every measured column demand, then split as 2 DIP on each inner cell side by
        /// KeszitRacsSzoveget, so text plus padding fits the computed column.
        /// </summary>
        private const double TetelCellPaddingDip = 4.0;

        internal static double PapirSzelessegDip
        {
            get { return MillimeterDipre(PapirSzelessegMillimeter); }
        }

        internal static double TartalomSzelessegDip
        {
            get { return PapirSzelessegDip - 2.0 * MillimeterDipre(OldalsoMargoMillimeter); }
        }

        /// <summary>
        /// Uses the full 80 mm paper width.
        /// </summary>
        internal static FrameworkElement Keszit(NyugtaMegjelenitesiAdatok adatok)
        {
            return Keszit(adatok, PapirSzelessegDip);
        }

        internal static FrameworkElement Keszit(
            NyugtaMegjelenitesiAdatok adatok,
            double teljesSzelessegDip)
        {
            if (adatok == null) throw new ArgumentNullException("adatok");
            // NaN fails every comparison, so it is tested explicitly; otherwise a NaN width would
            // pass the <= 0 check.
            if (teljesSzelessegDip <= 0.0 || double.IsNaN(teljesSzelessegDip))
                throw new ArgumentOutOfRangeException("teljesSzelessegDip");

            double margo = MillimeterDipre(OldalsoMargoMillimeter);
            double tartalomSzelesseg = teljesSzelessegDip - 2.0 * margo;
            // Widths up to twice the 1.5 mm margin (about 11.34 DIP) leave no content area and are
            // rejected.
            if (tartalomSzelesseg <= 0.0)
                throw new ArgumentOutOfRangeException("teljesSzelessegDip");

            Border keret = new Border();
            keret.Width = teljesSzelessegDip;
            keret.Background = UjEcset(Colors.White);
            // Top padding is 3 mm (about 11.34 DIP) and bottom padding is the 10 mm feed strip;
            // the side padding equals the margin subtracted from tartalomSzelesseg above.
            keret.Padding = new Thickness(
                margo,
                MillimeterDipre(3.0),
                margo,
                MillimeterDipre(AlsoPapirtovabbitasMillimeter));
            keret.Child = KeszitTartalmat(adatok, tartalomSzelesseg);

            // The returned Border already has an explicit Height and an arranged layout, so
            // callers get a sized element without placing it in a window.
            MerEsRendez(keret, teljesSzelessegDip);
            return keret;
        }

        internal static double MerEsRendez(FrameworkElement dokumentum)
        {
            if (dokumentum == null) throw new ArgumentNullException("dokumentum");

            // An unset Width is NaN, so such elements fall back to the 80 mm paper width.
            double szelesseg = dokumentum.Width;
            if (szelesseg <= 0.0 || double.IsNaN(szelesseg))
                szelesseg = PapirSzelessegDip;

            return MerEsRendez(dokumentum, szelesseg);
        }

        internal static double MerEsRendez(
            FrameworkElement dokumentum,
            double szelessegDip)
        {
            if (dokumentum == null) throw new ArgumentNullException("dokumentum");
            if (szelessegDip <= 0.0 || double.IsNaN(szelessegDip))
                throw new ArgumentOutOfRangeException("szelessegDip");

            // Infinite available height lets the stack grow to its natural height; only the width
            // constrains wrapping.
            dokumentum.Measure(new Size(szelessegDip, double.PositiveInfinity));

            // Rounded up to whole DIP and never below 1; for example, a desired height of 812.3
            // becomes 813.
            double magassag = Math.Max(1.0, Math.Ceiling(dokumentum.DesiredSize.Height));
            // Fixing Height makes later layout passes keep this size. Arrange and UpdateLayout
            // then position every child at the measured width.
            dokumentum.Height = magassag;
            dokumentum.Arrange(new Rect(0, 0, szelessegDip, magassag));
            dokumentum.UpdateLayout();
            return magassag;
        }

        internal static double KiszamitBiztonsagosNyomtathatoSzelesseget(
            double? driverNyomtathatoSzelessegDip)
        {
            // A missing, zero, negative or NaN driver width falls back to 72 mm (about 272.13
            // DIP).
            double nyomtathatoSzelesseg =
                driverNyomtathatoSzelessegDip.HasValue &&
                driverNyomtathatoSzelessegDip.Value > 0.0 &&
                !double.IsNaN(driverNyomtathatoSzelessegDip.Value)
                    ? driverNyomtathatoSzelessegDip.Value
                    : MillimeterDipre(AlapertelmezettNyomtathatoSzelessegMillimeter);

            // The usable width is capped at the paper width, minus 1 mm. With no driver value:
            // min(302.36, 272.13) − 3.78 ≈ 268.35 DIP. With a driver value of 400: 302.36 − 3.78 ≈
            // 298.58 DIP.
            double biztonsagosSzelesseg =
                Math.Min(PapirSzelessegDip, nyomtathatoSzelesseg) -
                MillimeterDipre(NyomtatasiBiztonsagiMargoMillimeter);

            // Floored at 58 mm (about 219.21 DIP), so a tiny driver value still yields that width.
            return Math.Max(MillimeterDipre(58.0), biztonsagosSzelesseg);
        }

        internal static double PontDipre(double pont)
        {
            // Zero, negative and NaN sizes are rejected because TextBlock font sizes must be
            // positive.
            if (pont <= 0.0 || double.IsNaN(pont))
                throw new ArgumentOutOfRangeException("pont");

            // Multiplies by 96 and divides by the constant 72; for example, 12 pt gives 16 DIP.
            return pont * 96.0 / AlapertelmezettNyomtathatoSzelessegMillimeter;
        }

        internal static string FormazMennyiseget(decimal mennyiseg, string me)
        {
            // The pattern drops trailing zeros and uses the Hungarian decimal comma, so 2.50
            // prints as "2,5" and 3.000 as "3".
            string szam = mennyiseg.ToString(
                "0.############################", CultureInfo.GetCultureInfo("hu-HU"));

            string egyseg = (me ?? "").Trim();
            // A non-breaking space joins the number and the unit, so "2,5 kg" cannot wrap between
            // them; a null or blank unit leaves the bare number.
            return string.IsNullOrWhiteSpace(egyseg)
                ? szam
                : szam + "\u00A0" + egyseg;
        }

        private static StackPanel KeszitTartalmat(
            NyugtaMegjelenitesiAdatok adatok,
            double tartalomSzelessegDip)
        {
            // An explicit width keeps all rows and separators at the content width that the item
            // columns were computed for.
            StackPanel panel = new StackPanel
            {
                Width = tartalomSzelessegDip,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            HozzaadHaVan(
                panel, adatok.KibocsatoNev, PontDipre(12.0), FontWeights.Bold,
                TextAlignment.Center, 0.0);

            HozzaadHaVan(
                panel, adatok.KibocsatoCim, PontDipre(9.0), FontWeights.Normal,
                TextAlignment.Center, 1.0);

            // A blank tax number becomes "", which HozzaadHaVan skips, so the label never appears
            // without a value.
            HozzaadHaVan(
                panel,
                string.IsNullOrWhiteSpace(adatok.KibocsatoAdoszam)
                    ? ""
                    : "Adószám: " + adatok.KibocsatoAdoszam,
                PontDipre(9.0), FontWeights.SemiBold,
                TextAlignment.Center, 1.0);

            HozzaadHaVan(
                panel, adatok.KibocsatoKapcsolat, PontDipre(8.0), FontWeights.Normal,
                TextAlignment.Center, 1.0);

            // Separator rows are 1 DIP black borders; the two arguments are the top and bottom
            // gaps in DIP.
            panel.Children.Add(KeszitElvalasztot(7.0, 7.0));

            panel.Children.Add(KeszitSzoveget(
                adatok.DokumentumCim,
                PontDipre(12.0), FontWeights.Bold,
                TextAlignment.Center, TextWrapping.NoWrap,
                new Thickness(0.0)));

            panel.Children.Add(KeszitSzoveget(
                "NEM PÉNZTÁRGÉPI NYUGTA",
                PontDipre(8.0), FontWeights.Bold,
                TextAlignment.Center, TextWrapping.NoWrap,
                new Thickness(0.0, 1.0, 0.0, 5.0)));

            panel.Children.Add(KeszitKulcsErtekSort(
                "Azonosító:", adatok.AzonositoFelirat));

            panel.Children.Add(KeszitKulcsErtekSort(
                "Dátum:",
                adatok.Datum.ToString("yyyy':'MM':'dd HH':'mm")));

            panel.Children.Add(KeszitKulcsErtekSort(
                "Fizetési mód:", ErtekVagyVonas(adatok.FizetesiModFelirat)));

            // The original-document, correction-number and reason rows appear only for correction
            // receipts. The reason row is skipped when blank.
            if (adatok.KorrekciosBizonylat)
            {
                panel.Children.Add(KeszitKulcsErtekSort(
                    "Eredeti bizonylat:", ErtekVagyVonas(adatok.EredetiBizonylatFelirat)));

                if (adatok.EredetiBizonylatKelte != null)
                {
                    panel.Children.Add(KeszitKulcsErtekSort(
                        "Eredeti nyugta kelte:",
                        adatok.EredetiBizonylatKelte.Value.ToString(
                            "yyyy':'MM':'dd", CultureInfo.InvariantCulture)));
                }

                panel.Children.Add(KeszitKulcsErtekSort(
                    "Korrekció #:", adatok.KorrekcioSorszam.ToString()));

                if (!string.IsNullOrWhiteSpace(adatok.KorrekcioOk))
                {
                    HozzaadHaVan(
                        panel, "Korrekció oka: " + adatok.KorrekcioOk, PontDipre(8.0),
                        FontWeights.SemiBold, TextAlignment.Left, 2.0);
                }
            }

            // Computed before any item row is built, because it throws when the columns cannot
            // fit. Header and rows must share these widths to stay aligned.
            TetelOszlopSzelessegek tetelOszlopok =
                KiszamitTetelOszlopSzelessegeket(adatok.Tetelek, tartalomSzelessegDip);

            panel.Children.Add(KeszitElvalasztot(6.0, 5.0));
            panel.Children.Add(KeszitTetelFejlecet(tetelOszlopok));
            panel.Children.Add(KeszitElvalasztot(3.0, 3.0));

            foreach (BizonylatTetelElem tetel in adatok.Tetelek)
            {
                panel.Children.Add(KeszitTetelSort(tetel, tetelOszlopok));
            }

            panel.Children.Add(KeszitElvalasztot(5.0, 5.0));

            panel.Children.Add(KeszitOsszegSort(
                "Bizonylat végösszege:",
                adatok.BruttoVegosszeg,
                PontDipre(10.0),
                FontWeights.SemiBold));

            // This block only runs when both correction amounts are present. If only
            // KorrekcioKorabbanFizetett is set, the check at 261 also skips, so no earlier-payment
            // row appears.
            if (adatok.KorrekcioTeljesBrutto.HasValue)
            {
                if (adatok.KorrekcioKorabbanFizetett.HasValue)
                {
                    decimal teljesBrutto =
                        adatok.KorrekcioTeljesBrutto.Value;
                    decimal kozbenElvartFizetendo =
                        LELTAR.Szamlazas.FizetesiSzabalyok.KiszamitFizetendoOsszeget(
                            teljesBrutto,
                            adatok.FizetesiMod);
                    decimal korabbanFizetett =
                        adatok.KorrekcioKorabbanFizetett.Value;

                    panel.Children.Add(KeszitOsszegSort(
                        "Módosított teljes bruttó:",
                        teljesBrutto,
                        PontDipre(9.0),
                        FontWeights.Normal));

                    // The rounding row shows the payable amount returned by
                    // KiszamitFizetendoOsszeget for the full gross and payment method, minus that
                    // gross; it can be zero or negative.
                    panel.Children.Add(KeszitOsszegSort(
                        "Kerekítés:",
                        kozbenElvartFizetendo - teljesBrutto,
                        PontDipre(9.0),
                        FontWeights.Normal));

                    panel.Children.Add(KeszitOsszegSort(
                        "Korábban ténylegesen fizetett:",
                        korabbanFizetett,
                        PontDipre(9.0),
                        FontWeights.Normal));
                }
            }

            // This is the earlier-payment row for non-correction data. It is suppressed whenever
            // the correction block above handles the earlier payment, so the row cannot appear
            // twice.
            if (!adatok.KorrekcioKorabbanFizetett.HasValue &&
                adatok.KorabbanFizetettOsszeg.HasValue)
            {
                panel.Children.Add(KeszitOsszegSort(
                    "Korábban ténylegesen fizetett:",
                    adatok.KorabbanFizetettOsszeg.Value,
                    PontDipre(9.0),
                    FontWeights.Normal));
            }

            // A negative payable amount is labelled as change due; the signed value is still
            // printed as formatted by FormazPenz.
            panel.Children.Add(KeszitOsszegSort(
                adatok.FizetendoOsszeg < 0m ? "VISSZAJÁRÓ:" : "FIZETENDŐ:",
                adatok.FizetendoOsszeg,
                PontDipre(13.0),
                FontWeights.Bold));

            // The warning text is wrapped and preceded by its own separator. An empty warning adds
            // neither.
            if (!string.IsNullOrWhiteSpace(adatok.Figyelmeztetes))
            {
                panel.Children.Add(KeszitElvalasztot(6.0, 5.0));
                panel.Children.Add(KeszitSzoveget(
                    adatok.Figyelmeztetes,
                    PontDipre(8.0), FontWeights.SemiBold,
                    TextAlignment.Left, TextWrapping.Wrap,
                    new Thickness(0.0)));
            }

            panel.Children.Add(KeszitElvalasztot(7.0, 5.0));
            panel.Children.Add(KeszitSzoveget(
                "Köszönjük a vásárlást!",
                PontDipre(10.0), FontWeights.SemiBold,
                TextAlignment.Center, TextWrapping.NoWrap,
                new Thickness(0.0)));

            return panel;
        }

        private static StackPanel KeszitTetelFejlecet(
            TetelOszlopSzelessegek oszlopok)
        {
            // Two tiers: the product label spans the full width, and below it the three numeric
            // labels sit in a grid built with the same column widths as the item rows.
            StackPanel panel = new StackPanel { Width = oszlopok.TeljesSzelesseg };
            panel.Children.Add(KeszitTeljesSzelesseguTetelSzoveget(
                "Termék", oszlopok.TeljesSzelesseg,
                PontDipre(TetelFejlecPont), FontWeights.Bold));

            Grid szamRacs = UjTetelSzamRacs(oszlopok);
            szamRacs.Margin = new Thickness(0.0, 1.0, 0.0, 0.0);

            szamRacs.Children.Add(KeszitRacsSzoveget(
                "Mennyiség", 0, TextAlignment.Right,
                PontDipre(TetelFejlecPont), FontWeights.Bold));
            szamRacs.Children.Add(KeszitRacsSzoveget(
                "Egységár", 1, TextAlignment.Right,
                PontDipre(TetelFejlecPont), FontWeights.Bold));
            szamRacs.Children.Add(KeszitRacsSzoveget(
                "Érték", 2, TextAlignment.Right,
                PontDipre(TetelFejlecPont), FontWeights.Bold));

            panel.Children.Add(szamRacs);
            return panel;
        }

        private static StackPanel KeszitTetelSort(
            BizonylatTetelElem tetel,
            TetelOszlopSzelessegek oszlopok)
        {
            // Each item takes two lines: the product name wraps across the full width, and the
            // numeric grid below it holds quantity, unit price and line total.
            StackPanel panel = new StackPanel
            {
                Width = oszlopok.TeljesSzelesseg,
                Margin = new Thickness(0.0, 2.0, 0.0, 4.0)
            };

            // A blank product name prints as an em dash, so the row keeps its height.
            panel.Children.Add(KeszitTeljesSzelesseguTetelSzoveget(
                ErtekVagyVonas(tetel.TermekNev), oszlopok.TeljesSzelesseg,
                PontDipre(TetelTermekPont), FontWeights.Normal));

            Grid szamRacs = UjTetelSzamRacs(oszlopok);
            szamRacs.Margin = new Thickness(0.0, 1.0, 0.0, 0.0);

            szamRacs.Children.Add(KeszitRacsSzoveget(
                FormazMennyiseget(tetel.Mennyiseg, tetel.Me),
                0, TextAlignment.Right,
                PontDipre(TetelMennyisegPont), FontWeights.Normal));
            szamRacs.Children.Add(KeszitRacsSzoveget(
                FormazPenz(tetel.BruttoEgysegar), 1, TextAlignment.Right,
                PontDipre(TetelEgysegarPont), FontWeights.Normal));
            szamRacs.Children.Add(KeszitRacsSzoveget(
                FormazPenz(tetel.BruttoSorOsszeg), 2, TextAlignment.Right,
                PontDipre(TetelErtekPont), FontWeights.SemiBold));

            panel.Children.Add(szamRacs);
            return panel;
        }

        private static TetelOszlopSzelessegek KiszamitTetelOszlopSzelessegeket(
            System.Collections.Generic.IList<BizonylatTetelElem> tetelek,
            double tartalomSzelessegDip)
        {
            // Each column demand is the largest of a fixed minimum, the header label width and
            // every item's formatted value width, each plus 4 DIP padding. The minimums are 12.5
            // mm (≈47.24 DIP) for quantity and 17 mm (≈64.25 DIP) each for unit price and value.
            double mennyisegIgeny = Math.Max(
                MillimeterDipre(12.5),
                MerSzovegSzelesseget(
                    "Mennyiség", PontDipre(TetelFejlecPont), FontWeights.Bold) +
                TetelCellPaddingDip);

            double egysegarIgeny = Math.Max(
                MillimeterDipre(17.0),
                MerSzovegSzelesseget(
                    "Egységár", PontDipre(TetelFejlecPont), FontWeights.Bold) +
                TetelCellPaddingDip);

            double ertekIgeny = Math.Max(
                MillimeterDipre(17.0),
                MerSzovegSzelesseget(
                    "Érték", PontDipre(TetelFejlecPont), FontWeights.Bold) +
                TetelCellPaddingDip);

            // Values are measured with the same strings, sizes and weights that KeszitTetelSort
            // renders, so the measured widths match what is drawn. With no items, only the header
            // and minimum widths count.
            foreach (BizonylatTetelElem tetel in tetelek)
            {
                mennyisegIgeny = Math.Max(
                    mennyisegIgeny,
                    MerSzovegSzelesseget(
                        FormazMennyiseget(tetel.Mennyiseg, tetel.Me),
                        PontDipre(TetelMennyisegPont),
                        FontWeights.Normal) + TetelCellPaddingDip);

                egysegarIgeny = Math.Max(
                    egysegarIgeny,
                    MerSzovegSzelesseget(
                        FormazPenz(tetel.BruttoEgysegar),
                        PontDipre(TetelEgysegarPont),
                        FontWeights.Normal) + TetelCellPaddingDip);

                ertekIgeny = Math.Max(
                    ertekIgeny,
                    MerSzovegSzelesseget(
                        FormazPenz(tetel.BruttoSorOsszeg),
                        PontDipre(TetelErtekPont),
                        FontWeights.SemiBold) + TetelCellPaddingDip);
            }

            double idealisOsszeg =
                mennyisegIgeny + egysegarIgeny + ertekIgeny;

            // The code throws instead of shrinking or wrapping numbers. Even the minimums alone
            // need about 175.75 DIP, and long amounts raise that further.
            if (idealisOsszeg > tartalomSzelessegDip)
            {
                throw new InvalidOperationException(
                    "A blokknyomtató tényleges nyomtatható szélessége nem " +
                    "elegendő a 80 mm-es nyugtakép olvasható, törésmentes " +
                    "számoszlopaihoz.");
            }

            // The spare width is split equally. With 291.02 DIP available and demands at their
            // minimums (175.75 DIP in total), each column gains about 38.42 DIP.
            double extraSzelesseg =
                (tartalomSzelessegDip - idealisOsszeg) / 3.0;

            return new TetelOszlopSzelessegek(
                tartalomSzelessegDip,
                mennyisegIgeny + extraSzelesseg,
                egysegarIgeny + extraSzelesseg,
                ertekIgeny + extraSzelesseg);
        }

        private static double MerSzovegSzelesseget(
            string szoveg,
            double betumeretDip,
            FontWeight betusuly)
        {
            // Uses the same Arial family as KeszitSzoveget with pixelsPerDip 1.0, so the result is
            // in DIP. A null string measures as empty.
            FormattedText formazott = new FormattedText(
                szoveg ?? "",
                CultureInfo.GetCultureInfo("hu-HU"),
                FlowDirection.LeftToRight,
                new Typeface(
                    new FontFamily("Arial"),
                    FontStyles.Normal,
                    betusuly,
                    FontStretches.Normal),
                betumeretDip,
                UjEcset(Colors.Black),
                1.0);

            // Rounded up so fractional glyph widths never leave a column a fraction too narrow;
            // trailing spaces are counted.
            return Math.Ceiling(formazott.WidthIncludingTrailingWhitespace);
        }

        private static Grid UjTetelSzamRacs(TetelOszlopSzelessegek oszlopok)
        {
            // Fixed pixel column widths, not Auto or star, keep every item row's grid identical
            // regardless of its own content.
            Grid racs = new Grid { Width = oszlopok.TeljesSzelesseg };
            racs.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(oszlopok.Mennyiseg)
            });
            racs.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(oszlopok.Egysegar)
            });
            racs.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(oszlopok.Ertek)
            });
            return racs;
        }

        private static TextBlock KeszitTeljesSzelesseguTetelSzoveget(
            string szoveg,
            double szelesseg,
            double betumeret,
            FontWeight betusuly)
        {
            TextBlock textBlock = KeszitSzoveget(
                szoveg,
                betumeret,
                betusuly,
                TextAlignment.Left,
                TextWrapping.Wrap,
                new Thickness(0.0));

            textBlock.Width = szelesseg;
            textBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
            return textBlock;
        }

        private static TextBlock KeszitRacsSzoveget(
            string szoveg,
            int oszlop,
            TextAlignment igazitas,
            double betumeret,
            FontWeight betusuly)
        {
            // Outer edges get no padding: column 0 has only 2 DIP on the right, column 1 has 2 DIP
            // on each side, and column 2 has only 2 DIP on the left. NoWrap keeps each number on
            // one line.
            TextBlock textBlock = KeszitSzoveget(
                szoveg,
                betumeret,
                betusuly,
                igazitas,
                TextWrapping.NoWrap,
                new Thickness(
                    oszlop == 0 ? 0.0 : TetelCellPaddingDip / 2.0,
                    0.0,
                    oszlop == 2 ? 0.0 : TetelCellPaddingDip / 2.0,
                    0.0));

            textBlock.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(textBlock, oszlop);
            return textBlock;
        }

        private static Grid KeszitKulcsErtekSort(string kulcs, string ertek)
        {
            Grid grid = new Grid { Margin = new Thickness(0.0, 1.0, 0.0, 1.0) };
            // The label column sizes to its text, and the star column takes the rest; right
            // alignment pushes the value to the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });

            TextBlock kulcsSzoveg = KeszitSzoveget(
                kulcs, PontDipre(9.0), FontWeights.Normal,
                TextAlignment.Left, TextWrapping.NoWrap,
                new Thickness(0.0, 0.0, 5.0, 0.0));

            TextBlock ertekSzoveg = KeszitSzoveget(
                ertek, PontDipre(9.0), FontWeights.SemiBold,
                TextAlignment.Right, TextWrapping.NoWrap,
                new Thickness(0.0));

            Grid.SetColumn(ertekSzoveg, 1);
            grid.Children.Add(kulcsSzoveg);
            grid.Children.Add(ertekSzoveg);
            return grid;
        }

        private static Grid KeszitOsszegSort(
            string felirat,
            decimal ertek,
            double betumeret,
            FontWeight betusuly)
        {
            Grid grid = new Grid { Margin = new Thickness(0.0, 2.0, 0.0, 2.0) };
            // Here the star column holds the label and the Auto column holds the amount, so the
            // amount's width is reserved first. The amount is always bold, whatever weight the
            // label uses.
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock feliratSzoveg = KeszitSzoveget(
                felirat, betumeret, betusuly,
                TextAlignment.Left, TextWrapping.NoWrap,
                new Thickness(0.0, 0.0, 6.0, 0.0));

            TextBlock ertekSzoveg = KeszitSzoveget(
                FormazPenz(ertek), betumeret, FontWeights.Bold,
                TextAlignment.Right, TextWrapping.NoWrap,
                new Thickness(0.0));

            Grid.SetColumn(ertekSzoveg, 1);
            grid.Children.Add(feliratSzoveg);
            grid.Children.Add(ertekSzoveg);
            return grid;
        }

        private static Border KeszitElvalasztot(double felsoMargo, double alsoMargo)
        {
            return new Border
            {
                Height = 1.0,
                Background = UjEcset(Colors.Black),
                Margin = new Thickness(0.0, felsoMargo, 0.0, alsoMargo)
            };
        }

        private static void HozzaadHaVan(
            Panel cel,
            string szoveg,
            double betumeret,
            FontWeight betusuly,
            TextAlignment igazitas,
            double felsoMargo)
        {
            // Null, empty or whitespace-only text adds nothing, so optional issuer lines leave no
            // blank gaps.
            if (string.IsNullOrWhiteSpace(szoveg)) return;
            cel.Children.Add(KeszitSzoveget(
                szoveg, betumeret, betusuly, igazitas, TextWrapping.Wrap,
                new Thickness(0.0, felsoMargo, 0.0, 0.0)));
        }

        private static TextBlock KeszitSzoveget(
            string szoveg,
            double betumeret,
            FontWeight betusuly,
            TextAlignment igazitas,
            TextWrapping tores,
            Thickness margo)
        {
            // A null text becomes an empty string. Every text uses Arial in black on the white
            // frame.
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

        private static string FormazPenz(decimal ertek)
        {
            // Appends a non-breaking space and "Ft" so the currency never wraps away from the
            // amount.
            return LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + "\u00A0Ft";
        }

        private static string ErtekVagyVonas(string ertek)
        {
            // Blank values become an em dash; other values are trimmed.
            return string.IsNullOrWhiteSpace(ertek) ? "—" : ertek.Trim();
        }

        private static SolidColorBrush UjEcset(Color szin)
        {
            return new SolidColorBrush(szin);
        }

        private static double MillimeterDipre(double millimeter)
        {
            // There are 25.4 mm per inch and 96 DIP per inch; for example, 58 mm gives about
            // 219.21 DIP.
            return millimeter * 96.0 / 25.4;
        }

        /// <summary>
        /// Immutable result of KiszamitTetelOszlopSzelessegeket. The three column widths add up to
        /// TeljesSzelesseg.
        /// </summary>
        private sealed class TetelOszlopSzelessegek
        {
            internal TetelOszlopSzelessegek(
                double teljesSzelesseg,
                double mennyiseg,
                double egysegar,
                double ertek)
            {
                TeljesSzelesseg = teljesSzelesseg;
                Mennyiseg = mennyiseg;
                Egysegar = egysegar;
                Ertek = ertek;
            }

            internal double TeljesSzelesseg { get; }
            internal double Mennyiseg { get; }
            internal double Egysegar { get; }
            internal double Ertek { get; }
        }
    }
}
