namespace LELTAR_WPF.Lorritra;

/// Lorritra oldalak feltérképezése > Diagnosztikai osztály
///
internal sealed record LorritraDiagnosztika(
    string Kod,
    Uri? Url,
    string Uzenet);
