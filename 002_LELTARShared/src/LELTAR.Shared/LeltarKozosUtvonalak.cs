/*
 * Works out the LELTAR folder layout on the local machine. It builds a per-user local data root
 * from the program-variant flags, which holds the Active, Import and Backup subfolders and the
 * active database file, and it gives separate roaming and shared settings folders. Properties
 * ending in CelUt only compute paths. The root and subfolder properties create their folder on
 * every read, so use the CelUt forms to get a path without touching the disk.
 */
using System;
using System.IO;

namespace LELTAR.Shared;

public static class LeltarKozosUtvonalak
{
    private const string AktivKonyvtarNev = "Active";
    private const string ImportKonyvtarNev = "Import";
    private const string BiztonsagiMentesKonyvtarNev = "Backup";
    private const string AktivAdatbazisFajlNev = "active_database.db";

    /// <summary>
    /// Outside the import trial this is LocalApplicationData plus LELTAR or LELTAR_DEV, so the user
    /// build's database sits at ...\LELTAR\Active\active_database.db. The trial instead uses a
    /// visible folder in the user profile.
    /// </summary>
    public static string HelyiAdatKonyvtarCelUt
        => LeltarProgramValtozatKezelo.ImportKiserlet
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                LeltarProgramValtozatKezelo.Felhasznaloi
                    ? "LELTAR-Importkiserlet"
                    : "LELTAR-Importkiserlet-DEV")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LeltarProgramValtozatKezelo.AdatKonyvtarRelativUt);
    public static string BarangoloAdatKonyvtarUt
        => LeltarProgramValtozatKezelo.ImportKiserlet
            ? Path.Combine(HelyiAdatKonyvtarCelUt, "Beallitasok")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LeltarProgramValtozatKezelo.AdatKonyvtarRelativUt);

    /// <summary>
    /// Outside the import trial the relative part is fixed to LELTAR, so user and developer builds
    /// share these settings folders even though their data roots differ.
    /// </summary>
    public static string KozosBeallitasKonyvtarUt
        => LeltarProgramValtozatKezelo.ImportKiserlet
            ? BarangoloAdatKonyvtarUt
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LeltarProgramValtozatKezelo.KozosBeallitasKonyvtarRelativUt);

    public static string KozosHelyiBeallitasKonyvtarUt
        => LeltarProgramValtozatKezelo.ImportKiserlet
            ? HelyiAdatKonyvtarCelUt
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LeltarProgramValtozatKezelo.KozosBeallitasKonyvtarRelativUt);

    public static string GyokerKonyvtarUt
    {
        get
        {
            var gyoker = HelyiAdatKonyvtarCelUt;
            Directory.CreateDirectory(gyoker);
            return gyoker;
        }
    }

    public static string AktivAdatbazisKonyvtarUt
        => BiztositKonyvtarat(Path.Combine(GyokerKonyvtarUt, AktivKonyvtarNev));

    public static string ImportAdatbazisKonyvtarUt
        => BiztositKonyvtarat(Path.Combine(GyokerKonyvtarUt, ImportKonyvtarNev));

    public static string BiztonsagiMentesKonyvtarUt
        => BiztositKonyvtarat(Path.Combine(GyokerKonyvtarUt, BiztonsagiMentesKonyvtarNev));

    /// <summary>
    /// Same path as AktivAdatbazisUt, but computed without creating the root or Active folder.
    /// </summary>
    public static string AktivAdatbazisCelUt
        => Path.Combine(HelyiAdatKonyvtarCelUt, AktivKonyvtarNev, AktivAdatbazisFajlNev);

    public static string AktivAdatbazisUt
        => Path.Combine(AktivAdatbazisKonyvtarUt, AktivAdatbazisFajlNev);

    /// <summary>
    /// Directory.CreateDirectory does nothing for an existing folder, so repeated reads are
    /// harmless. It throws if the folder cannot be created.
    /// </summary>
    private static string BiztositKonyvtarat(string ut)
    {
        Directory.CreateDirectory(ut);
        return ut;
    }
}
