/*
 * Turns style settings into WPF resources and writes them into a ResourceDictionary under fixed
 * string keys, as SolidColorBrush, Color, Thickness, CornerRadius or plain double values. Alkalmaz
 * writes the whole set at once from a validated and normalized settings object, while
 * TryAlkalmazEgySzin and TryAlkalmazEgyMeretet update one key from a single property name and
 * value. The colour path goes through TrySzinEroforras, which maps a property name to its key and
 * decides whether a brush or a bare Color is stored. Keys and value types must match between the
 * full and the single-value paths, otherwise a single update writes a different key or type than
 * Alkalmaz does.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// A nézetbeállításokból képzett WPF-erőforrásokat beírja a megadott erőforrás-szótárba.
/// </summary>
internal static class LeltarDataGridStilusAlkalmazo
{
    /// <summary>
    /// Writes every key listed below and overwrites any value already under it; no key is removed.
    /// Null arguments throw ArgumentNullException, and failed validation throws ArgumentException
    /// carrying the validation message.
    /// </summary>
    internal static void Alkalmaz(ResourceDictionary eroforrasok, LeltarDataGridStilusBeallitasok beallitasok)
    {
        if (eroforrasok is null)
            throw new ArgumentNullException(nameof(eroforrasok));
        if (beallitasok is null)
            throw new ArgumentNullException(nameof(beallitasok));

        // Validation and normalization run on the object returned by Masolat, not on the argument
        // itself, and every value written below is read from that object.
        LeltarDataGridStilusBeallitasok normalizalt = beallitasok.Masolat();
        // This check runs before any assignment, so when it fails the dictionary is left exactly
        // as it was.
        if (!normalizalt.TryEllenorizEsNormalizal(out string hiba))
            throw new ArgumentException(hiba, nameof(beallitasok));

        // Each call to Ecset builds a new SolidColorBrush, so every brush key gets its own
        // instance rather than a shared one.
        eroforrasok["LeltarDataGridCellaHatterEcset"] = Ecset(normalizalt.CellaHatter);
        eroforrasok["LeltarDataGridCellaKeretEcset"] = Ecset(normalizalt.CellaKeret);
        eroforrasok["LeltarDataGridSzerkesztettCellaHatterEcset"] = Ecset(normalizalt.SzerkesztettCellaHatter);
        eroforrasok["LeltarDataGridSzerkesztettCellaKeretEcset"] = Ecset(normalizalt.SzerkesztettCellaKeret);
        eroforrasok["LeltarDataGridRacsHatterEcset"] = Ecset(normalizalt.RacsHatter);
        eroforrasok["LeltarDataGridRacsKeretEcset"] = Ecset(normalizalt.RacsKeret);
        // For the Nav group the key is the property name followed by "Ecset", which is the same
        // rule TrySzinEroforras applies, so single updates hit these same keys.
        eroforrasok["NavFelismertForrasHatterEcset"] = Ecset(normalizalt.NavFelismertForrasHatter);
        eroforrasok["NavFelismertForrasSzovegEcset"] = Ecset(normalizalt.NavFelismertForrasSzoveg);
        eroforrasok["NavBevetelezesKapcsolatHatterEcset"] = Ecset(normalizalt.NavBevetelezesKapcsolatHatter);
        eroforrasok["NavMasodikSzintKapcsolatHatterEcset"] = Ecset(normalizalt.NavMasodikSzintKapcsolatHatter);
        eroforrasok["NavNyitottBevetelezesHatterEcset"] = Ecset(normalizalt.NavNyitottBevetelezesHatter);
        eroforrasok["NavKulonlegesSzamlaHatterEcset"] = Ecset(normalizalt.NavKulonlegesSzamlaHatter);
        eroforrasok["NavNyitottBevetelezesSzovegEcset"] = Ecset(normalizalt.NavNyitottBevetelezesSzoveg);
        eroforrasok["NavKulonlegesSzamlaSzovegEcset"] = Ecset(normalizalt.NavKulonlegesSzamlaSzoveg);
        eroforrasok["NavTetelEgyezesHatterEcset"] = Ecset(normalizalt.NavTetelEgyezesHatter);
        eroforrasok["NavTetelEgyezesSzovegEcset"] = Ecset(normalizalt.NavTetelEgyezesSzoveg);
        eroforrasok["LeltarDataGridNormalSorSzovegEcset"] = Ecset(normalizalt.NormalSorSzoveg);
        eroforrasok["LeltarDataGridEgerAlattiSorSzovegEcset"] = Ecset(normalizalt.EgerAlattiSorSzoveg);
        eroforrasok["LeltarDataGridKijeloltSorSzovegEcset"] = Ecset(normalizalt.KijeloltSorSzoveg);
        eroforrasok["LeltarDataGridFejlecSzovegEcset"] = Ecset(normalizalt.FejlecSzoveg);
        eroforrasok["LeltarDataGridFejlecEgerAlattiSzovegEcset"] = Ecset(normalizalt.FejlecEgerAlattiSzoveg);
        // The key uses "RendezettVilagositas" while the property is FejlecRendezettKiemeles;
        // TrySzinEroforras maps to this same key, and both places must change together.
        eroforrasok["LeltarDataGridFejlecRendezettVilagositasEcset"] = Ecset(normalizalt.FejlecRendezettKiemeles);

        // Upper and lower row and header colours are stored as bare Color values, not brushes;
        // TrySzinEroforras leaves the brush flag false for these keys so single updates store the
        // same type.
        eroforrasok["LeltarDataGridNormalSorFelsoSzin"] = Szin(normalizalt.NormalSorFelso);
        eroforrasok["LeltarDataGridNormalSorAlsoSzin"] = Szin(normalizalt.NormalSorAlso);
        eroforrasok["LeltarDataGridEgerAlattiSorFelsoSzin"] = Szin(normalizalt.EgerAlattiSorFelso);
        eroforrasok["LeltarDataGridEgerAlattiSorAlsoSzin"] = Szin(normalizalt.EgerAlattiSorAlso);
        eroforrasok["LeltarDataGridKijeloltSorFelsoSzin"] = Szin(normalizalt.KijeloltSorFelso);
        eroforrasok["LeltarDataGridKijeloltSorAlsoSzin"] = Szin(normalizalt.KijeloltSorAlso);
        eroforrasok["LeltarDataGridFejlecFelsoSzin"] = Szin(normalizalt.FejlecFelso);
        eroforrasok["LeltarDataGridFejlecAlsoSzin"] = Szin(normalizalt.FejlecAlso);
        eroforrasok["LeltarDataGridFejlecEgerAlattiFelsoSzin"] = Szin(normalizalt.FejlecEgerAlattiFelso);
        eroforrasok["LeltarDataGridFejlecEgerAlattiAlsoSzin"] = Szin(normalizalt.FejlecEgerAlattiAlso);
        eroforrasok["LeltarDataGridFejlecKeretFelsoSzin"] = Szin(normalizalt.FejlecKeretFelso);
        eroforrasok["LeltarDataGridFejlecKeretAlsoSzin"] = Szin(normalizalt.FejlecKeretAlso);

        // Font size, header height and column grip width stay plain doubles, while the other sizes
        // are wrapped so one number applies uniformly, e.g. CellaHezag 3 becomes
        // Thickness(3,3,3,3) and RacsLekerekites 6 becomes CornerRadius(6) on all four corners.
        eroforrasok["LeltarDataGridBetumeret"] = normalizalt.Betumeret;
        eroforrasok["LeltarDataGridCellaKeretVastagsag"] = new Thickness(normalizalt.CellaKeretVastagsag);
        eroforrasok["LeltarDataGridCellaHezag"] = new Thickness(normalizalt.CellaHezag);
        eroforrasok["LeltarDataGridCellaLekerekites"] = new CornerRadius(normalizalt.CellaLekerekites);
        eroforrasok["LeltarDataGridFejlecMagassag"] = normalizalt.FejlecMagassag;
        eroforrasok["LeltarDataGridFejlecKeretVastagsag"] = new Thickness(normalizalt.FejlecKeretVastagsag);
        eroforrasok["LeltarDataGridOszlopFogantyuSzelesseg"] = normalizalt.OszlopFogantyuSzelesseg;
        eroforrasok["LeltarDataGridRacsKeretVastagsag"] = new Thickness(normalizalt.RacsKeretVastagsag);
        eroforrasok["LeltarDataGridRacsLekerekites"] = new CornerRadius(normalizalt.RacsLekerekites);
    }

    /// <summary>
    /// Egyetlen szín-beállításhoz frissíti a hozzá tartozó erőforrást. Érvénytelen érték esetén az aktív érték marad.
    /// </summary>
    internal static bool TryAlkalmazEgySzin(ResourceDictionary eroforrasok, string tulajdonsagNev, string ertek,
        out string normalizalt)
    {
        // The out value is cleared first so it is assigned on every return; note that when the
        // colour normalizes but the property name is unknown, it still holds the normalized text
        // even though the result is false.
        normalizalt = null;
        // A null dictionary short-circuits before any parsing, and the colour is normalized before
        // the name lookup; any of the three failures returns false and leaves the active value in
        // the dictionary untouched.
        if (eroforrasok == null ||
            !LeltarDataGridStilusBeallitasok.TryNormalizalSzin(ertek, out normalizalt) ||
            !TrySzinEroforras(tulajdonsagNev, out string eroforrasKulcs, out bool ecsetEroforras))
        {
            return false;
        }

        // The lookup decides the stored type, e.g. "CellaHatter" with a valid colour stores a
        // brush under LeltarDataGridCellaHatterEcset, while "FejlecFelso" stores a Color under
        // LeltarDataGridFejlecFelsoSzin.
        eroforrasok[eroforrasKulcs] = ecsetEroforras ? Ecset(normalizalt) : Szin(normalizalt);
        return true;
    }

    /// <summary>
    /// Returns false without touching the dictionary for a null dictionary, NaN or infinite values,
    /// unknown property names, or values outside the inclusive range checked for that property.
    /// </summary>
    internal static bool TryAlkalmazEgyMeretet(ResourceDictionary eroforrasok, string tulajdonsagNev, double ertek)
    {
        if (eroforrasok is null || double.IsNaN(ertek) || double.IsInfinity(ertek))
            return false;

        string kulcs;
        object ujErtek;
        // Each case has a when guard, so a known name with an out-of-range value fails its guard
        // and falls to default; e.g. Betumeret 9.5 returns false, while 10 and 20 are stored as
        // doubles.
        switch (tulajdonsagNev)
        {
            // These bounds are checked here on their own and do not go through
            // TryEllenorizEsNormalizal, so a range change has to be made in this switch as well.
            case nameof(LeltarDataGridStilusBeallitasok.Betumeret) when ertek >= 10d && ertek <= 20d:
                kulcs = "LeltarDataGridBetumeret";
                ujErtek = ertek;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.CellaKeretVastagsag) when ertek >= 0d && ertek <= 12d:
                kulcs = "LeltarDataGridCellaKeretVastagsag";
                // A single number becomes a uniform Thickness, e.g. 2 gives a 2-unit border on all
                // four sides.
                ujErtek = new Thickness(ertek);
                break;
            case nameof(LeltarDataGridStilusBeallitasok.CellaHezag) when ertek >= 0d && ertek <= 12d:
                kulcs = "LeltarDataGridCellaHezag";
                ujErtek = new Thickness(ertek);
                break;
            case nameof(LeltarDataGridStilusBeallitasok.CellaLekerekites) when ertek >= 0d && ertek <= 20d:
                kulcs = "LeltarDataGridCellaLekerekites";
                ujErtek = new CornerRadius(ertek);
                break;
            // Header height accepts only 24 to 80, so 20 is rejected even though it is a finite,
            // non-negative value.
            case nameof(LeltarDataGridStilusBeallitasok.FejlecMagassag) when ertek >= 24d && ertek <= 80d:
                kulcs = "LeltarDataGridFejlecMagassag";
                ujErtek = ertek;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecKeretVastagsag) when ertek >= 0d && ertek <= 12d:
                kulcs = "LeltarDataGridFejlecKeretVastagsag";
                ujErtek = new Thickness(ertek);
                break;
            case nameof(LeltarDataGridStilusBeallitasok.OszlopFogantyuSzelesseg) when ertek >= 2d && ertek <= 16d:
                kulcs = "LeltarDataGridOszlopFogantyuSzelesseg";
                ujErtek = ertek;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.RacsKeretVastagsag) when ertek >= 0d && ertek <= 30d:
                kulcs = "LeltarDataGridRacsKeretVastagsag";
                ujErtek = new Thickness(ertek);
                break;
            case nameof(LeltarDataGridStilusBeallitasok.RacsLekerekites) when ertek >= 0d && ertek <= 30d:
                kulcs = "LeltarDataGridRacsLekerekites";
                ujErtek = new CornerRadius(ertek);
                break;
            default:
                return false;
        }

        // Reached only when a case matched, which is what guarantees that kulcs and ujErtek have
        // been assigned.
        eroforrasok[kulcs] = ujErtek;
        return true;
    }

    /// <summary>
    /// Maps a settings property name to its resource key and reports whether that key holds a
    /// brush; names not listed leave the key null and the result false.
    /// </summary>
    private static bool TrySzinEroforras(string tulajdonsagNev, out string eroforrasKulcs, out bool ecsetEroforras)
    {
        eroforrasKulcs = null;
        ecsetEroforras = false;
        switch (tulajdonsagNev)
        {
            // These names share one rule, key equals name plus "Ecset", e.g. NavTetelEgyezesHatter
            // becomes NavTetelEgyezesHatterEcset, matching the keys Alkalmaz writes.
            case nameof(LeltarDataGridStilusBeallitasok.NavFelismertForrasHatter):
            case nameof(LeltarDataGridStilusBeallitasok.NavFelismertForrasSzoveg):
            case nameof(LeltarDataGridStilusBeallitasok.NavBevetelezesKapcsolatHatter):
            case nameof(LeltarDataGridStilusBeallitasok.NavMasodikSzintKapcsolatHatter):
            case nameof(LeltarDataGridStilusBeallitasok.NavNyitottBevetelezesHatter):
            case nameof(LeltarDataGridStilusBeallitasok.NavNyitottBevetelezesSzoveg):
            case nameof(LeltarDataGridStilusBeallitasok.NavKulonlegesSzamlaHatter):
            case nameof(LeltarDataGridStilusBeallitasok.NavKulonlegesSzamlaSzoveg):
            case nameof(LeltarDataGridStilusBeallitasok.NavTetelEgyezesHatter):
            case nameof(LeltarDataGridStilusBeallitasok.NavTetelEgyezesSzoveg):
                eroforrasKulcs = tulajdonsagNev + "Ecset";
                ecsetEroforras = true;
                break;
            // Grid and row colours do not follow that rule; their keys add the "LeltarDataGrid"
            // prefix, so each needs an explicit key string.
            case nameof(LeltarDataGridStilusBeallitasok.CellaHatter):
                eroforrasKulcs = "LeltarDataGridCellaHatterEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.CellaKeret):
                eroforrasKulcs = "LeltarDataGridCellaKeretEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.SzerkesztettCellaHatter):
                eroforrasKulcs = "LeltarDataGridSzerkesztettCellaHatterEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.SzerkesztettCellaKeret):
                eroforrasKulcs = "LeltarDataGridSzerkesztettCellaKeretEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.NormalSorSzoveg):
                eroforrasKulcs = "LeltarDataGridNormalSorSzovegEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.RacsHatter):
                eroforrasKulcs = "LeltarDataGridRacsHatterEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.RacsKeret):
                eroforrasKulcs = "LeltarDataGridRacsKeretEcset";
                ecsetEroforras = true;
                break;
            // Felso and Also names leave ecsetEroforras false, so TryAlkalmazEgySzin stores a bare
            // Color for them, as Alkalmaz does.
            case nameof(LeltarDataGridStilusBeallitasok.NormalSorFelso):
                eroforrasKulcs = "LeltarDataGridNormalSorFelsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.NormalSorAlso):
                eroforrasKulcs = "LeltarDataGridNormalSorAlsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.EgerAlattiSorSzoveg):
                eroforrasKulcs = "LeltarDataGridEgerAlattiSorSzovegEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.EgerAlattiSorFelso):
                eroforrasKulcs = "LeltarDataGridEgerAlattiSorFelsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.EgerAlattiSorAlso):
                eroforrasKulcs = "LeltarDataGridEgerAlattiSorAlsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.KijeloltSorSzoveg):
                eroforrasKulcs = "LeltarDataGridKijeloltSorSzovegEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.KijeloltSorFelso):
                eroforrasKulcs = "LeltarDataGridKijeloltSorFelsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.KijeloltSorAlso):
                eroforrasKulcs = "LeltarDataGridKijeloltSorAlsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecSzoveg):
                eroforrasKulcs = "LeltarDataGridFejlecSzovegEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecFelso):
                eroforrasKulcs = "LeltarDataGridFejlecFelsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecAlso):
                eroforrasKulcs = "LeltarDataGridFejlecAlsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecEgerAlattiSzoveg):
                eroforrasKulcs = "LeltarDataGridFejlecEgerAlattiSzovegEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecEgerAlattiFelso):
                eroforrasKulcs = "LeltarDataGridFejlecEgerAlattiFelsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecEgerAlattiAlso):
                eroforrasKulcs = "LeltarDataGridFejlecEgerAlattiAlsoSzin";
                break;
            // Maps to the "RendezettVilagositas" key, not to one built from this property name.
            case nameof(LeltarDataGridStilusBeallitasok.FejlecRendezettKiemeles):
                eroforrasKulcs = "LeltarDataGridFejlecRendezettVilagositasEcset";
                ecsetEroforras = true;
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecKeretFelso):
                eroforrasKulcs = "LeltarDataGridFejlecKeretFelsoSzin";
                break;
            case nameof(LeltarDataGridStilusBeallitasok.FejlecKeretAlso):
                eroforrasKulcs = "LeltarDataGridFejlecKeretAlsoSzin";
                break;
        }

        // A non-null key is the only success signal; every listed case sets one.
        return eroforrasKulcs != null;
    }

    /// <summary>
    /// Parses through Szin and wraps the result in a fresh brush on every call.
    /// </summary>
    private static SolidColorBrush Ecset(string ertek) => new SolidColorBrush(Szin(ertek));

    /// <summary>
    /// ConvertFromString returns an object that is unboxed to Color here; both callers pass only
    /// text that has already gone through colour normalization.
    /// </summary>
    private static Color Szin(string ertek) => (Color)ColorConverter.ConvertFromString(ertek);
}
