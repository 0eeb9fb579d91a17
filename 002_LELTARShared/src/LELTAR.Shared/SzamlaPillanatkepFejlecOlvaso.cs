/*
 * Reads the issuer, buyer and date data that an invoice header row captured at issue time into a
 * plain object, and resolves the category of a correction's base invoice. Olvas refuses rows
 * without a recorded snapshot time, requires both dates, and fills text leniently: absent columns
 * or nulls become empty strings or false, and text is trimmed. The category lookup follows
 * correction links within the same DataTable by primary key until it reaches a row with no
 * correction type.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// Setters are internal, so outside the assembly the object is a read-only copy filled by Olvas.
/// </summary>
public sealed class SzamlaPillanatkepFejlecAdatok
{
    public string PillanatkepForras { get; internal set; } = "";
    public DateTime TeljesitesDatum { get; internal set; }
    public DateTime FizetesiHatarido { get; internal set; }
    public DateTime PillanatkepRogzitve { get; internal set; }
    public string KibocsatoNev { get; internal set; } = "";
    public string KibocsatoOrszag { get; internal set; } = "";
    public string KibocsatoIranyitoszam { get; internal set; } = "";
    public string KibocsatoVaros { get; internal set; } = "";
    public string KibocsatoCim { get; internal set; } = "";
    public string KibocsatoAdoszam { get; internal set; } = "";
    public string KibocsatoBankszamla { get; internal set; } = "";
    public string KibocsatoTelefon { get; internal set; } = "";
    public string KibocsatoEmail { get; internal set; } = "";
    public string VevoNev { get; internal set; } = "";
    public bool VevoMaganszemely { get; internal set; }
    public string VevoAdoszam { get; internal set; } = "";
    public string VevoAfaCsoportAdoszam { get; internal set; } = "";
    public string VevoEuAdoszam { get; internal set; } = "";
    public string VevoOrszag { get; internal set; } = "";
    public string VevoIranyitoszam { get; internal set; } = "";
    public string VevoVaros { get; internal set; } = "";
    public string VevoCim { get; internal set; } = "";
    public string VevoEmail { get; internal set; } = "";
}

public static class SzamlaPillanatkepFejlecOlvaso
{
    internal static string OlvasAlapszamlaKategoriat(DataRow szamla)
    {
        if (szamla is null) throw new ArgumentNullException(nameof(szamla));

        // Visited rows are tracked so corrections that point back at each other throw instead of
        // looping forever.
        var bejart = new HashSet<DataRow>();
        // A row is a correction when korrekcio_tipus exists and holds non-blank text; a table
        // without that column stops at the given row.
        while (szamla.Table.Columns.Contains("korrekcio_tipus") &&
               !string.IsNullOrWhiteSpace(Convert.ToString(szamla["korrekcio_tipus"])))
        {
            if (!bejart.Add(szamla) ||
                !szamla.Table.Columns.Contains("eredeti_bizonylat_id") ||
                szamla.IsNull("eredeti_bizonylat_id"))
                throw new InvalidOperationException(
                    "A korrekció alapszámlája nem azonosítható.");

            // Rows.Find needs the table's primary key; for example correction 12 pointing at
            // correction 7 pointing at plain invoice 3 returns row 3's category.
            szamla = szamla.Table.Rows.Find(szamla["eredeti_bizonylat_id"])
                ?? throw new InvalidOperationException(
                    "A korrekció alapszámlája hiányzik.");
            if (szamla.RowState == DataRowState.Deleted)
                throw new InvalidOperationException(
                    "A korrekció alapszámlája hiányzik.");
        }
        // The raw value is returned; normalising it is left to the caller.
        return Convert.ToString(szamla["szamla_kategoria"])!;
    }

    public static bool VanRogzitettPillanatkep(DataRow szamlaFejlec)
        => VanErtek(szamlaFejlec, "pillanatkep_rogzitve");

    public static SzamlaPillanatkepFejlecAdatok Olvas(DataRow szamlaFejlec)
    {
        if (szamlaFejlec == null) throw new ArgumentNullException(nameof(szamlaFejlec));
        // A set pillanatkep_rogzitve marks that a snapshot exists; without it no field is read.
        if (!VanRogzitettPillanatkep(szamlaFejlec))
            throw new InvalidOperationException(
                "A számlához nincs rögzített kiállításkori pillanatkép.");

        return new SzamlaPillanatkepFejlecAdatok
        {
            TeljesitesDatum = KotelezoDatum(szamlaFejlec, "teljesites_datum"),
            FizetesiHatarido = KotelezoDatum(szamlaFejlec, "fizetesi_hatarido"),
            PillanatkepRogzitve = KotelezoIdopont(szamlaFejlec, "pillanatkep_rogzitve"),
            PillanatkepForras = Szoveg(szamlaFejlec, "pillanatkep_forras"),
            KibocsatoNev = Szoveg(szamlaFejlec, "kibocsato_nev"),
            KibocsatoOrszag = Szoveg(szamlaFejlec, "kibocsato_orszag"),
            KibocsatoIranyitoszam = Szoveg(szamlaFejlec, "kibocsato_iranyitoszam"),
            KibocsatoVaros = Szoveg(szamlaFejlec, "kibocsato_varos"),
            KibocsatoCim = Szoveg(szamlaFejlec, "kibocsato_cim"),
            KibocsatoAdoszam = Szoveg(szamlaFejlec, "kibocsato_adoszam"),
            KibocsatoBankszamla = Szoveg(szamlaFejlec, "kibocsato_bankszamla"),
            KibocsatoTelefon = Szoveg(szamlaFejlec, "kibocsato_telefon"),
            KibocsatoEmail = Szoveg(szamlaFejlec, "kibocsato_email"),
            VevoNev = Szoveg(szamlaFejlec, "vevo_nev"),
            VevoMaganszemely = Logikai(szamlaFejlec, "vevo_maganszemely"),
            VevoAdoszam = Szoveg(szamlaFejlec, "vevo_adoszam"),
            VevoAfaCsoportAdoszam = Szoveg(szamlaFejlec, "vevo_afa_csoport_adoszam"),
            VevoEuAdoszam = Szoveg(szamlaFejlec, "vevo_eu_adoszam"),
            VevoOrszag = Szoveg(szamlaFejlec, "vevo_orszag"),
            VevoIranyitoszam = Szoveg(szamlaFejlec, "vevo_iranyitoszam"),
            VevoVaros = Szoveg(szamlaFejlec, "vevo_varos"),
            VevoCim = Szoveg(szamlaFejlec, "vevo_cim"),
            VevoEmail = Szoveg(szamlaFejlec, "vevo_email")
        };
    }

    /// <summary>
    /// Keeps only the date part, with the time at midnight.
    /// </summary>
    private static DateTime KotelezoDatum(DataRow sor, string oszlopNev)
        => KotelezoIdopont(sor, oszlopNev).Date;

    private static DateTime KotelezoIdopont(DataRow sor, string oszlopNev)
    {
        // Unlike the text fields, a missing column or null here throws, naming the column.
        if (!VanErtek(sor, oszlopNev))
            throw new InvalidOperationException(
                "A rögzített számlapillanatképből hiányzik a(z) " + oszlopNev + " adat.");
        return Convert.ToDateTime(sor[oszlopNev]);
    }

    private static bool VanErtek(DataRow sor, string oszlopNev)
        => sor?.Table != null
           && sor.Table.Columns.Contains(oszlopNev)
           && !sor.IsNull(oszlopNev);

    private static string Szoveg(DataRow sor, string oszlopNev)
        => VanErtek(sor, oszlopNev) ? (sor[oszlopNev]?.ToString() ?? "").Trim() : "";

    /// <summary>
    /// A missing or null value reads as false; otherwise Convert.ToBoolean applies, so integer 1
    /// gives true.
    /// </summary>
    private static bool Logikai(DataRow sor, string oszlopNev)
        => VanErtek(sor, oszlopNev) && Convert.ToBoolean(sor[oszlopNev]);
}
