/*
 * Copies the issuer settings into a document header row's kibocsato_* columns and reads them back,
 * so the document keeps the issuer data as they were when it was recorded. Rogzit stores blank
 * values as DBNull and trims the rest, while Olvas turns missing columns or nulls into "".
 */
using System.Data;

namespace LELTAR_WPF;

/// <summary>
/// Bizonylat pillanatképe a számlázási beállítás aktuális tartalmából.
/// </summary>
internal static class BizonylatKibocsatoPillanatkep
{
    internal static void Rogzit(DataRow? fejlec, SzamlakibocsatoBeallitasok kibocsato)
    {
        // Null settings leave the row unchanged.
        if (kibocsato == null)
            return;

        Beallit(fejlec, "kibocsato_nev", kibocsato.Nev);
        Beallit(fejlec, "kibocsato_orszag", kibocsato.Orszag);
        Beallit(fejlec, "kibocsato_iranyitoszam", kibocsato.Iranyitoszam);
        Beallit(fejlec, "kibocsato_varos", kibocsato.Varos);
        Beallit(fejlec, "kibocsato_cim", kibocsato.Cim);
        Beallit(fejlec, "kibocsato_adoszam", kibocsato.Adoszam);
        Beallit(fejlec, "kibocsato_bankszamla", kibocsato.Bankszamla);
        Beallit(fejlec, "kibocsato_telefon", kibocsato.Telefon);
        Beallit(fejlec, "kibocsato_email", kibocsato.Email);
    }

    internal static SzamlakibocsatoBeallitasok Olvas(DataRow fejlec)
    {
        return new SzamlakibocsatoBeallitasok
        {
            Nev = Szoveg(fejlec, "kibocsato_nev"),
            Orszag = Szoveg(fejlec, "kibocsato_orszag"),
            Iranyitoszam = Szoveg(fejlec, "kibocsato_iranyitoszam"),
            Varos = Szoveg(fejlec, "kibocsato_varos"),
            Cim = Szoveg(fejlec, "kibocsato_cim"),
            Adoszam = Szoveg(fejlec, "kibocsato_adoszam"),
            Bankszamla = Szoveg(fejlec, "kibocsato_bankszamla"),
            Telefon = Szoveg(fejlec, "kibocsato_telefon"),
            Email = Szoveg(fejlec, "kibocsato_email")
        };
    }

    private static void Beallit(DataRow? fejlec, string oszlop, string? ertek)
    {
        // Unlike Szoveg, this does not check that the column exists, so the row must have all nine
        // columns.
        fejlec![oszlop] = string.IsNullOrWhiteSpace(ertek) ? DBNull.Value : ertek.Trim();
    }

    private static string Szoveg(DataRow fejlec, string oszlop)
    {
        // A null row or a missing column gives ""; stored values are trimmed again when read.
        return fejlec == null || !fejlec.Table.Columns.Contains(oszlop)
            ? ""
            : fejlec.Field<string>(oszlop)?.Trim() ?? "";
    }
}
