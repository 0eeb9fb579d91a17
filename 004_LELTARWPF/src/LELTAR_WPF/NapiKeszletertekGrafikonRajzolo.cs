/*
 * Draws a line chart of daily net values and lets the user pick a day by pointer position. Each
 * render filters and sorts the rows to the chosen date range, then KeszitRajzAdatokat turns them
 * into a layout of points, segments and shaded bands. OnRender draws that layout and keeps it in
 * utolsoRajz. Mouse handlers pass the pointer's X to KeresPontot, which searches that stored
 * layout, so picking works only after a render and returns nothing once rows or range change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LELTAR.Shared;

namespace LELTAR_WPF;

public sealed class NapiKeszletertekGrafikonRajzolo : FrameworkElement
{
    /// <summary>
    /// Every property is registered with AffectsRender, so any change triggers a redraw.
    /// </summary>
    public static readonly DependencyProperty SorokProperty = RajzTulajdonsag("Sorok", typeof(IReadOnlyList<NapiKeszletertekSor>), null);
    public static readonly DependencyProperty KezdoNapProperty = RajzTulajdonsag("KezdoNap", typeof(DateTime?), null);
    public static readonly DependencyProperty VegNapProperty = RajzTulajdonsag("VegNap", typeof(DateTime?), null);
    public static readonly DependencyProperty KivalasztottSorProperty = RajzTulajdonsag("KivalasztottSor", typeof(NapiKeszletertekSor), null);
    public static readonly DependencyProperty RajzEcsetProperty = RajzTulajdonsag("RajzEcset", typeof(Brush), null);
    public static readonly DependencyProperty HatterszinProperty = RajzTulajdonsag("Hatterszin", typeof(Brush), null);
    public static readonly DependencyProperty RacsvonalEcsetProperty = RajzTulajdonsag("RacsvonalEcset", typeof(Brush), null);
    public static readonly DependencyProperty BetumeretProperty = RajzTulajdonsag("Betumeret", typeof(double), 14.0);
    public static readonly DependencyProperty BetucsaladProperty = RajzTulajdonsag("Betucsalad", typeof(FontFamily), null);
    /// <summary>
    /// Layout from the latest render, used for hit testing. Null until the first render and
    /// whenever rows or date bounds change.
    /// </summary>
    private RajzAdatok? utolsoRajz;

    public NapiKeszletertekGrafikonRajzolo() =>
        SetResourceReference(StyleProperty, "NapiKeszletertekGrafikonRajzoloStilus");

    private static DependencyProperty RajzTulajdonsag(string nev, Type tipus, object? alap) =>
        DependencyProperty.Register(nev, tipus, typeof(NapiKeszletertekGrafikonRajzolo),
            new FrameworkPropertyMetadata(alap, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, e) =>
                {
                    // Only data and range changes clear the cached layout; brush or font changes
                    // keep it until the next render replaces it.
                    if (e.Property == SorokProperty || e.Property == KezdoNapProperty || e.Property == VegNapProperty)
                        ((NapiKeszletertekGrafikonRajzolo)d).utolsoRajz = null;
                }));

    public IReadOnlyList<NapiKeszletertekSor> Sorok
    { get => (IReadOnlyList<NapiKeszletertekSor>)GetValue(SorokProperty); set => SetValue(SorokProperty, value); }
    public DateTime? KezdoNap
    { get => (DateTime?)GetValue(KezdoNapProperty); set => SetValue(KezdoNapProperty, value); }
    public DateTime? VegNap
    { get => (DateTime?)GetValue(VegNapProperty); set => SetValue(VegNapProperty, value); }
    public NapiKeszletertekSor? KivalasztottSor
    { get => (NapiKeszletertekSor?)GetValue(KivalasztottSorProperty); set => SetValue(KivalasztottSorProperty, value); }
    public Brush? RajzEcset { get => (Brush?)GetValue(RajzEcsetProperty); set => SetValue(RajzEcsetProperty, value); }
    public Brush? Hatterszin { get => (Brush?)GetValue(HatterszinProperty); set => SetValue(HatterszinProperty, value); }
    public Brush? RacsvonalEcset { get => (Brush?)GetValue(RacsvonalEcsetProperty); set => SetValue(RacsvonalEcsetProperty, value); }
    public double Betumeret { get => (double)GetValue(BetumeretProperty); set => SetValue(BetumeretProperty, value); }
    public FontFamily? Betucsalad { get => (FontFamily?)GetValue(BetucsaladProperty); set => SetValue(BetucsaladProperty, value); }

    public event EventHandler? PontKivalasztva;

    private IReadOnlyList<NapiKeszletertekSor> LathatoSorok()
    {
        // A start day after the end day gives an empty list rather than swapping the bounds.
        if (KezdoNap is { } a && VegNap is { } b && a > b)
            return [];
        // A null Sorok counts as empty. Bounds are compared by Date, so a time part on KezdoNap or
        // VegNap is ignored and both end days are included.
        return (Sorok ?? [])
            .Where(s => (KezdoNap is null || s.Nap >= KezdoNap.Value.Date)
                     && (VegNap is null || s.Nap <= VegNap.Value.Date))
            .OrderBy(s => s.Nap)
            .ToArray();
    }

    internal RajzAdatok KeszitRajzAdatokat(Size meret)
    {
        var sorok = LathatoSorok();
        // Below 80 px in either direction, or with no rows, the result has no points, Rect.Empty
        // and null extremes, which OnRender shows as the no-data message.
        if (sorok.Count == 0 || meret.Width < 80 || meret.Height < 80)
            return new RajzAdatok([], [], [], Rect.Empty, null, null, false, false);

        var min = sorok.Min(s => s.IsmertNettoErtek);
        var max = sorok.Max(s => s.IsmertNettoErtek);
        double feliratSzelesseg = Math.Max(Szoveg(PenzFelirat(min)).Width,
                                           Szoveg(PenzFelirat(max)).Width);
        // If the wider extreme label would take more than 40% of the width, labels move above the
        // plot. Example: width 400 and label width 100 gives 100 < 160, so labels stay at the left
        // and bal = 114.
        bool felsoFeliratok = feliratSzelesseg > meret.Width * .4;
        double bal = felsoFeliratok ? 14 : feliratSzelesseg + 14;

        var maximum = Szoveg("Maximum: " + PenzFelirat(max));
        var minimum = Szoveg("Minimum: " + PenzFelirat(min));
        maximum.MaxTextWidth = minimum.MaxTextWidth = Math.Max(1, meret.Width - 16);
        // Top labels reserve space for the caption plus the maximum line, and the minimum line
        // only when it differs from the maximum.
        double felulIgenyelt = felsoFeliratok
            ? Betumeret * 1.2 + maximum.Height + (min == max ? 0 : minimum.Height) + 8
            : Betumeret * 1.8;
        // Continuing the example, the plot width is 400 − 114 − 14 = 272. Width and height are
        // clamped to at least 1.
        var terulet = new Rect(bal, felulIgenyelt, Math.Max(1, meret.Width - bal - 14),
                               Math.Max(1, meret.Height - felulIgenyelt - Betumeret * 2.1));
        double napok = (sorok[^1].Nap - sorok[0].Nap).TotalDays;
        var pontok = new List<RajzPont>(sorok.Count);
        var szakaszok = new List<RajzSzakasz>();
        RajzPont? elozo = null;
        foreach (var sor in sorok)
        {
            decimal ertek = sor.IsmertNettoErtek;
            double nyers = Normalizal(ertek, min, max);
            // A point is partial when its net value is null or its state is anything but Teljes. X
            // is the day's share of the span, and a single-day span is centred at 0.5.
            var pont = new RajzPont(sor, ertek, sor.NettoErtek is null || sor.Adatallapot != NapiKeszletertekAdatallapot.Teljes,
                                    new Point(terulet.Left + (napok == 0 ? .5 : (sor.Nap - sorok[0].Nap).TotalDays / napok) * terulet.Width,
                                              terulet.Bottom - nyers * terulet.Height));
            pontok.Add(pont);
            // Lines join only points on consecutive calendar days, so a missing day leaves a gap
            // in the curve.
            if (elozo is not null && (sor.Nap - elozo.Sor.Nap).Days == 1)
                szakaszok.Add(new RajzSzakasz(elozo, pont));
            elozo = pont;
        }

        var savok = new List<RajzSav>();
        RajzPont? savKezdet = null, savVeg = null;
        // Pixel width of one day. With a zero-day span the whole width counts as one day.
        double napSzelesseg = napok == 0 ? terulet.Width : terulet.Width / napok;
        // Closes the current run of partial points as a band that reaches half a day past each
        // end, clamped to the plot area, then resets the run.
        void LezarSav()
        {
            if (savKezdet is null) return;
            double bal = Math.Max(terulet.Left, savKezdet.Hely.X - napSzelesseg / 2);
            double jobb = Math.Min(terulet.Right, savVeg!.Hely.X + napSzelesseg / 2);
            savok.Add(new RajzSav(savKezdet, savVeg!, new Rect(bal, terulet.Top, jobb - bal, terulet.Height)));
            savKezdet = savVeg = null;
        }
        foreach (var pont in pontok)
        {
            if (!pont.Reszertek)
                LezarSav();
            else
            {
                // A partial point that is not the day after the run's last point starts a new
                // band.
                if (savVeg is not null && (pont.Sor.Nap - savVeg.Sor.Nap).Days != 1)
                    LezarSav();
                savKezdet ??= pont;
                savVeg = pont;
            }
        }
        // Closes a band still open after the last point.
        LezarSav();
        // Markers stay on while points are at least 10 px apart. Example: 272 px over 20 points
        // gives about 14.3 px, so yes; 40 points gives about 7 px, so no.
        bool pontjelolokLathatok = pontok.Count == 1 || terulet.Width / (pontok.Count - 1) >= 10;
        return new RajzAdatok(pontok.AsReadOnly(), szakaszok.AsReadOnly(), savok.AsReadOnly(), terulet,
                              min, max, felsoFeliratok, pontjelolokLathatok);
    }

    private static double Normalizal(decimal ertek, decimal min, decimal max)
    {
        // A flat series maps to the vertical middle.
        if (min == max)
            return .5;
        try
        {
            return (double)((ertek - min) / (max - min));
        }
        catch (OverflowException)
        {
            // If max − min exceeds the decimal range, each value is quartered before subtracting.
            // The ratio is the same, but the difference now fits.
            return (double)((ertek / 4m - min / 4m) / (max / 4m - min / 4m));
        }
    }

    private static string PenzFelirat(decimal ertek) =>
        string.Format(PenzugyiErtekKezelo.KijelzesiKultura, "{0:#,0.############################} Ft", ertek);

    private FormattedText Szoveg(string szoveg) =>
        new(szoveg, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(Betucsalad ?? SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            Betumeret, RajzEcset!, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The background is painted even when nothing else can be drawn.
        dc.DrawRectangle(Hatterszin, null, new Rect(RenderSize));
        if (RajzEcset is null || Betumeret <= 0)
            return;
        // The layout is recomputed on every render and replaces the cached one used for hit
        // testing.
        utolsoRajz = KeszitRajzAdatokat(RenderSize);
        var adat = utolsoRajz;
        if (adat.Pontok.Count == 0)
        {
            dc.DrawText(Szoveg("Nincs tárolt adat a kiválasztott időszakban."), new Point(8, 8));
            return;
        }
        var pen = new Pen(RajzEcset, 1.6);
        var racs = new Pen(RacsvonalEcset, 1);
        var terulet = adat.Terulet;
        // Partial-value bands are filled with the line brush at 10% opacity, under the grid and
        // curve.
        dc.PushOpacity(.1);
        foreach (var sav in adat.ReszlegesSavok)
            dc.DrawRectangle(RajzEcset, null, sav.Terulet);
        dc.Pop();
        dc.DrawText(Szoveg("Ismert nettó részérték"), new Point(8, 0));
        if (adat.FelsoFeliratok)
        {
            var maximum = Szoveg("Maximum: " + PenzFelirat(adat.Maximum!.Value));
            var minimum = Szoveg("Minimum: " + PenzFelirat(adat.Minimum!.Value));
            minimum.MaxTextWidth = maximum.MaxTextWidth = Math.Max(1, RenderSize.Width - 16);
            dc.DrawText(maximum, new Point(8, Betumeret * 1.2));
            if (adat.Minimum != adat.Maximum)
                dc.DrawText(minimum, new Point(8, Betumeret * 1.2 + maximum.Height));
        }
        else
        {
            // In side mode the maximum sits level with the plot top and the minimum one font size
            // above its bottom.
            dc.DrawText(Szoveg(PenzFelirat(adat.Maximum!.Value)), new Point(0, terulet.Top));
            if (adat.Minimum != adat.Maximum)
                dc.DrawText(Szoveg(PenzFelirat(adat.Minimum!.Value)), new Point(0,
                    terulet.Bottom - Betumeret));
        }
        dc.DrawLine(racs, terulet.TopLeft, terulet.BottomLeft);
        dc.DrawLine(racs, terulet.BottomLeft, terulet.BottomRight);
        // A zero line is drawn only when the value range includes zero. The extremes are non-null
        // here because the point list is not empty.
        if (adat.Minimum <= 0 && adat.Maximum >= 0)
        {
            double zeroY = terulet.Bottom - Normalizal(0, adat.Minimum.Value, adat.Maximum.Value) * terulet.Height;
            dc.DrawLine(racs, new Point(terulet.Left, zeroY), new Point(terulet.Right, zeroY));
        }

        foreach (var szakasz in adat.Szakaszok)
            dc.DrawLine(pen, szakasz.Kezdet.Hely, szakasz.Veg.Hely);
        for (int i = 0; i < adat.Pontok.Count; i++)
        {
            var pont = adat.Pontok[i];
            // A point with no neighbour on either side has no line through it, so it gets a marker
            // even when markers are hidden.
            bool csoportKezdo = i == 0 || (pont.Sor.Nap - adat.Pontok[i - 1].Sor.Nap).Days != 1;
            bool csoportVeg = i == adat.Pontok.Count - 1 || (adat.Pontok[i + 1].Sor.Nap - pont.Sor.Nap).Days != 1;
            // A row whose day equals the date of its ForrasallapotEkkor is drawn as a square
            // instead of a circle.
            bool reszeredmeny = pont.Sor.Nap == pont.Sor.ForrasallapotEkkor.Date;
            // Markers appear when spacing allows, for isolated points, for those square points and
            // for the selected row.
            if (adat.PontjelolokLathatok || (csoportKezdo && csoportVeg) || reszeredmeny || Equals(pont.Sor, KivalasztottSor))
            {
                var hely = pont.Hely;
                if (reszeredmeny)
                    dc.DrawRectangle(RajzEcset, pen, new Rect(hely.X - 3, hely.Y - 3, 6, 6));
                else
                    dc.DrawEllipse(RajzEcset, pen, hely, 3, 3);
                if (Equals(pont.Sor, KivalasztottSor))
                    dc.DrawEllipse(null, new Pen(RajzEcset, 2), hely, 7, 7);
            }
        }
        dc.DrawText(Szoveg(KijelzesiFormatumKezelo.FormazDatumot(adat.Pontok[0].Sor.Nap)), new Point(terulet.Left, terulet.Bottom + 8));
        var utolsoDatum = Szoveg(KijelzesiFormatumKezelo.FormazDatumot(adat.Pontok[^1].Sor.Nap));
        // The last date is drawn only when it and the first date fit side by side with 16 px to
        // spare.
        if (adat.Pontok.Count > 1 && terulet.Width > Szoveg(KijelzesiFormatumKezelo.FormazDatumot(adat.Pontok[0].Sor.Nap)).Width + utolsoDatum.Width + 16)
            dc.DrawText(utolsoDatum, new Point(terulet.Right - utolsoDatum.Width, terulet.Bottom + 8));
    }

    /// <summary>
    /// Returns the row whose point is nearest in X to the given coordinate, using the cached
    /// layout.
    /// </summary>
    internal NapiKeszletertekSor? KeresPontot(double x)
    {
        var pontok = utolsoRajz?.Pontok;
        if (pontok is null || pontok.Count == 0)
            return null;
        int a = 0, b = pontok.Count - 1;
        // Points are in date order, so X grows along the list. The search finds the first point
        // with X ≥ x, or the last point if none.
        while (a < b)
        {
            int k = (a + b) / 2;
            if (pontok[k].Hely.X < x) a = k + 1; else b = k;
        }
        // Steps back when the previous point is closer. Example: X values 10, 50, 90 and x = 60
        // give a = 2, and 10 < 30 moves it to 50.
        if (a > 0 && Math.Abs(pontok[a - 1].Hely.X - x) < Math.Abs(pontok[a].Hely.X - x))
            a--;
        return pontok[a].Sor;
    }

    internal void KivalasztPontot(double x)
    {
        var pont = KeresPontot(x);
        // Raises no event when nothing is found or the same row is already selected.
        if (pont is null || Equals(pont, KivalasztottSor))
            return;
        KivalasztottSor = pont;
        PontKivalasztva?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hovering selects the nearest day, just as a left click does.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        KivalasztPontot(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        KivalasztPontot(e.GetPosition(this).X);
    }

    internal sealed record RajzPont(NapiKeszletertekSor Sor, decimal Ertek, bool Reszertek, Point Hely);
    internal sealed record RajzSzakasz(RajzPont Kezdet, RajzPont Veg);
    internal sealed record RajzSav(RajzPont Kezdet, RajzPont Veg, Rect Terulet);
    internal sealed record RajzAdatok(
        IReadOnlyList<RajzPont> Pontok, IReadOnlyList<RajzSzakasz> Szakaszok,
        IReadOnlyList<RajzSav> ReszlegesSavok, Rect Terulet,
        decimal? Minimum, decimal? Maximum, bool FelsoFeliratok, bool PontjelolokLathatok);
}
