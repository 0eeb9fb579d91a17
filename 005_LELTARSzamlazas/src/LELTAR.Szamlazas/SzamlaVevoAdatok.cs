namespace LELTAR.Szamlazas;

/// <summary>
/// A számla vevőjének adatai.
/// </summary>
/// <param name="Maganszemely">Igaz, ha a vevő magánszemély.</param>
/// <param name="Orszag">A vevő országa.</param>
/// <param name="Iranyitoszam">A vevő irányítószáma.</param>
/// <param name="Varos">A vevő városa.</param>
/// <param name="Cim">A vevő címe.</param>
/// <param name="Nev">A vevő neve vagy cégneve.</param>
/// <param name="Adoszam">A vevő adószáma.</param>
/// <param name="AfaCsoportAdoszam">A vevő áfacsoport-adószáma.</param>
/// <param name="EuAdoszam">A vevő közösségi (EU) adószáma.</param>
public sealed record SzamlaVevoAdatok(
    bool Maganszemely,
    string Orszag,
    string Iranyitoszam,
    string Varos,
    string Cim,
    string Nev,
    string Adoszam,
    string AfaCsoportAdoszam,
    string EuAdoszam);
