namespace LELTAR_WPF;

// A nyitott (Exceles) bevételezés automatikus mentése: félretétel üzenet nélkül, az eredményt a hívó jelzi ki.
public partial class MainWindow
{
    /// <summary>
    /// The set-aside handler receives the current database and saves it atomically. It shows no
    /// message; the caller reports the result.
    /// </summary>
    private BevetelezesFelretetelEredmeny MentNyitottBevetelezest(BevetelezesiMunkalapAdatok adatok, bool eladasiArakAtvetele) =>
        _bevetelezesFelretetelKezelo.Felretesz(
            _adatbazis,
            adatok,
            () => SqliteAdatbazisService.MentBevetelezestAtomikusan(_adatbazis),
            eladasiArakAtvetele);
}
