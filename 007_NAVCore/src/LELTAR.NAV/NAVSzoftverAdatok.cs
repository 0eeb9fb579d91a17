/*
 * Immutable holder for eight text values given to the constructor, exposed through read-only
 * properties; any null argument is stored as an empty string.
 */
namespace LELTAR.NAV;

public sealed class NavSzoftverAdatok
{
    public NavSzoftverAdatok(
        string azonosito,
        string nev,
        string mukodes,
        string foverzio,
        string fejlesztoNev,
        string fejlesztoKapcsolat,
        string fejlesztoOrszagKod,
        string fejlesztoAdoszam)
    {
        // Replacing null with an empty string means readers can use Length or write these values
        // into XML without checking for null.
        Azonosito = azonosito ?? "";
        Nev = nev ?? "";
        Mukodes = mukodes ?? "";
        Foverzio = foverzio ?? "";
        FejlesztoNev = fejlesztoNev ?? "";
        FejlesztoKapcsolat = fejlesztoKapcsolat ?? "";
        FejlesztoOrszagKod = fejlesztoOrszagKod ?? "";
        FejlesztoAdoszam = fejlesztoAdoszam ?? "";
    }

    public string Azonosito { get; }
    public string Nev { get; }
    public string Mukodes { get; }
    public string Foverzio { get; }
    public string FejlesztoNev { get; }
    public string FejlesztoKapcsolat { get; }
    public string FejlesztoOrszagKod { get; }
    public string FejlesztoAdoszam { get; }
}
