/*
 * Reads and writes a current.json descriptor under a root folder that names the active program
 * package in the versions store. Olvas parses and checks the descriptor, then returns a lock on
 * the package it names. Aktival holds an exclusive update.lock file and locks the new package. It
 * refuses to replace an existing descriptor when either version cannot be parsed or the new one is
 * lower. It then writes the new descriptor atomically.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LELTAR_WPF;

internal static class LegfrissebbAktivCsomag
{
    internal const string AppId = "LELTAR.Legfrissebb";
    internal const string InditoNev = "LELTAR-Legfrissebb.exe";
    internal const string InditoKornyezet = "LELTAR_LATEST_LAUNCHER";

    internal static ProgramCsomagZar Olvas(string root)
    {
        try
        {
            using FileStream stream = VisszavaltasiFajlok.NyitCserehez(Path.Combine(root, "current.json"));
            using var dokumentum = JsonDocument.Parse(stream);
            NavTaroltJsonEllenorzo.EgyertelmuJson(dokumentum.RootElement);
            var valtozat = JsonSerializer.Deserialize<LegfrissebbValtozat>(dokumentum.RootElement)
                ?? throw new InvalidDataException("Ismeretlen Legfrissebb indítóleíró.");
            // Only format 1 is accepted; a null result and any other format number raise the same
            // error.
            if (valtozat.Formatum != 1) throw new InvalidDataException("Ismeretlen Legfrissebb indítóleíró.");
            return new ProgramCsomagTarolo(Path.Combine(root, "versions"), LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi).Zar(VisszavaltasiFajlok.Azonosito(valtozat.ProgramId));
        }
        catch (JsonException ex)
        {
            // JSON parse failures surface as InvalidDataException, the same type the format checks
            // raise.
            throw new InvalidDataException("Sérült Legfrissebb indítóleíró.", ex);
        }
    }

    internal static void Aktival(string root, string programId)
    {
        root = Path.GetFullPath(root);
        VisszavaltasiFajlok.EllenorizUtat(root);
        Directory.CreateDirectory(root);
        using FileStream lock_ = new(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using var ujCsomag = new ProgramCsomagTarolo(Path.Combine(root, "versions"), LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi).Zar(programId);
        if (File.Exists(Path.Combine(root, "current.json")))
        {
            using var aktualis = Olvas(root);
            // Example: new "1.2.0" against current "1.3.0" throws, while equal versions pass.
            // Re-activating the same version is therefore allowed. A version string that
            // Version.TryParse rejects on either side also throws.
            if (!Version.TryParse(ujCsomag.Model.Verzio, out Version? ujVerzio)
                || !Version.TryParse(aktualis.Model.Verzio, out Version? regiVerzio)
                || ujVerzio < regiVerzio)
                throw new InvalidDataException("Régebbi vagy ismeretlen változat nem írhatja felül a legfrissebbet.");
        }
        VisszavaltasiFajlok.IrAtomikusan(Path.Combine(root, "current.json"), new LegfrissebbValtozat { Formatum = 1, ProgramId = programId });
    }
}
