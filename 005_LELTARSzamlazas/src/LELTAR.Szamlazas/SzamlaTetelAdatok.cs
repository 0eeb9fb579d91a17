namespace LELTAR.Szamlazas;

/// <summary>
/// A számla egyetlen tételének adatai.
/// </summary>
/// <param name="Sorrend">A tétel sorszáma a számlán.</param>
/// <param name="Megnevezes">A termék vagy szolgáltatás megnevezése.</param>
/// <param name="Mennyiseg">A tétel mennyisége.</param>
/// <param name="MennyisegiEgyseg">A mennyiségi egység (pl. db, kg).</param>
/// <param name="Jelleg">A tétel jellege (Termék / Szolgáltatás / Egyéb).</param>
/// <param name="AfaSzazalek">A tételre vonatkozó ÁFA százalékos értéke.</param>
/// <param name="ForditottAfa">Igaz, ha a tétel fordított adózású.</param>
/// <param name="NettoEgysegar">A tétel nettó egységára.</param>
/// <param name="BruttoEgysegar">A tétel bruttó egységára.</param>
/// <param name="NettoSorOsszeg">A tétel nettó összege.</param>
/// <param name="AfaOsszeg">A tételhez tartozó ÁFA összege.</param>
/// <param name="BruttoSorOsszeg">A tétel bruttó összege.</param>
public sealed record SzamlaTetelAdatok(
    int Sorrend,
    string Megnevezes,
    decimal Mennyiseg,
    string MennyisegiEgyseg,
    SzamlaTetelJelleg Jelleg,
    decimal AfaSzazalek,
    bool ForditottAfa,
    decimal NettoEgysegar,
    decimal BruttoEgysegar,
    decimal NettoSorOsszeg,
    decimal AfaOsszeg,
    decimal BruttoSorOsszeg);
