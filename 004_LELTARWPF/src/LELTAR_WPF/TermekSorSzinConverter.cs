/*
 * WPF multi-binding converter that picks a row background brush, or a foreground brush when the
 * converter parameter is exactly "Eloter". Its four bound values are, in order: active flag,
 * stock, stock-handled flag and inventory-pending flag. Checks run in a fixed priority and the
 * first match wins. Missing, null, DBNull, UnsetValue or unconvertible inputs fall back to active,
 * zero stock, stock-handled and not pending. Each brush is created once, frozen and shared by
 * every row.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// A termék állapota alapján adja a sor háttér- vagy (Eloter paraméterrel) betűszínét:
/// 1. inaktív: halvány szürke;
/// 2. negatív készlet: világos piros;
/// 3. leltározandó: halvány lila;
/// 4. nem készletkezelt: világoskék;
/// 5. nulla készlet: sárga;
/// 6. normál készlet: fehér.
/// </summary>
public sealed class TermekSorSzinConverter : IMultiValueConverter
{
    // Világos hátterek, hozzájuk illő sötét betűszínekkel.
    private static readonly Brush NormalHatter = LetrehozEcsetet(255, 255, 255);
    private static readonly Brush NormalEloter = LetrehozEcsetet(32, 37, 42);

    private static readonly Brush InaktivHatter = LetrehozEcsetet(230, 232, 235);
    private static readonly Brush InaktivEloter = LetrehozEcsetet(92, 99, 107);

    private static readonly Brush NegativHatter = LetrehozEcsetet(255, 222, 222);
    private static readonly Brush NegativEloter = LetrehozEcsetet(128, 25, 25);

    private static readonly Brush NullaHatter = LetrehozEcsetet(255, 243, 203);
    private static readonly Brush NullaEloter = LetrehozEcsetet(104, 72, 0);

    private static readonly Brush NemKeszletkezeltHatter = LetrehozEcsetet(220, 239, 250);
    private static readonly Brush NemKeszletkezeltEloter = LetrehozEcsetet(19, 76, 111);

    private static readonly Brush LeltarozandoHatter = LetrehozEcsetet(235, 224, 248);
    private static readonly Brush LeltarozandoEloter = LetrehozEcsetet(84, 44, 123);

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The indexes must follow the binding order: 0 active, 1 stock, 2 stock-handled, 3
        // pending.
        bool aktiv = BoolErtek(values, 0, defaultErtek: true);
        decimal keszlet = DecimalErtek(values, 1);
        bool keszletkezelt = BoolErtek(values, 2, defaultErtek: true);
        bool leltarozando = BoolErtek(values, 3, defaultErtek: false);
        // The parameter match is case-sensitive; any other value or null selects the background.
        bool eloter = string.Equals(parameter?.ToString(), "Eloter", StringComparison.Ordinal);

        // Priority example: an inactive product with negative stock gets the inactive grey. An
        // active, non-stock-handled product with zero stock gets the blue, not the yellow.
        if (!aktiv) return eloter ? InaktivEloter : InaktivHatter;
        if (keszlet < 0m) return eloter ? NegativEloter : NegativHatter;
        // A leltározandó jelzés megelőzi a nem készletkezelt és a nulla készlet színét.
        if (leltarozando) return eloter ? LeltarozandoEloter : LeltarozandoHatter;
        if (!keszletkezelt) return eloter ? NemKeszletkezeltEloter : NemKeszletkezeltHatter;
        // Zero stock reaches this check only for active, stock-handled rows that are not pending.
        if (keszlet == 0m) return eloter ? NullaEloter : NullaHatter;

        return eloter ? NormalEloter : NormalHatter;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        // The conversion is one-way only.
        throw new NotSupportedException();
    }

    private static bool BoolErtek(object[] values, int index, bool defaultErtek)
    {
        // A short value array, a null, DBNull or WPF's UnsetValue all return the caller-supplied
        // default.
        if (values is null || index < 0 || index >= values.Length || values[index] is null
            || Equals(values[index], DBNull.Value) || Equals(values[index], DependencyProperty.UnsetValue))
        {
            return defaultErtek;
        }

        // Conversion uses the invariant culture. "True" gives true, while "1" as a string throws
        // FormatException and so returns the default.
        try { return System.Convert.ToBoolean(values[index], CultureInfo.InvariantCulture); }
        catch (Exception) { return defaultErtek; }
    }

    private static decimal DecimalErtek(object[] values, int index)
    {
        if (values is null || index < 0 || index >= values.Length || values[index] is null
            || Equals(values[index], DBNull.Value) || Equals(values[index], DependencyProperty.UnsetValue))
        {
            return 0m;
        }

        // A value that cannot be converted, such as "abc", counts as zero stock.
        try { return System.Convert.ToDecimal(values[index], CultureInfo.InvariantCulture); }
        catch (Exception) { return 0m; }
    }

    private static SolidColorBrush LetrehozEcsetet(byte piros, byte zold, byte kek)
    {
        var ecsetet = new SolidColorBrush(Color.FromRgb(piros, zold, kek));
        // Freezing makes the brush read-only, so the single static instance can be shared safely
        // across rows and threads.
        ecsetet.Freeze();
        return ecsetet;
    }
}
