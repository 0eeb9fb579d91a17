/*
 * Holds the issuer data passed to the invoice builders. IsComplete requires name, postal code,
 * city, address and tax number to be non-blank, while country and bank account are optional. This
 * matches the presence checks in KeszitKibocsatot.
 */
using System.Text.Json;
using LELTAR.NAV;

/// <summary>
/// A számlakibocsátó adatai.
/// </summary>
internal sealed class SupplierSettings
{
    public string Nev { get; set; } = "";
    public string Orszag { get; set; } = "Magyarország";
    public string Iranyitoszam { get; set; } = "";
    public string Varos { get; set; } = "";
    public string Cim { get; set; } = "";
    public string Adoszam { get; set; } = "";
    public string Bankszamla { get; set; } = "";

    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Nev) &&
        !string.IsNullOrWhiteSpace(Iranyitoszam) &&
        !string.IsNullOrWhiteSpace(Varos) &&
        !string.IsNullOrWhiteSpace(Cim) &&
        !string.IsNullOrWhiteSpace(Adoszam);
}
