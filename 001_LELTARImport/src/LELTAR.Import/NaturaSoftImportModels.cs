/*
 * Holds import data as plain objects: one bundle of ten typed lists for a full package, and a
 * sources holder carrying either such a package or separate product, partner and transaction
 * tables.
 */
using System.Collections.Generic;
using System.Data;

namespace LELTAR.Import;

internal sealed class NaturaSoftTeljesCsomag
{
    /// <summary>
    /// Every list starts empty, so consumers can iterate without null checks unless a setter
    /// assigns null.
    /// </summary>
    internal List<NaturaSoftAfaKulcs> AfaKulcsok { get; set; } = new();
    internal List<NaturaSoftCsoport> Csoportok { get; set; } = new();
    internal List<NaturaSoftTermek> Termekek { get; set; } = new();
    internal List<NaturaSoftTermekAzonosito> TermekAzonositok { get; set; } = new();
    internal List<NaturaSoftUgyfel> Ugyfelek { get; set; } = new();
    internal List<NaturaSoftBevetBizonylat> Bevetelezesek { get; set; } = new();
    internal List<NaturaSoftSzallitoLevel> SzallitoLevelek { get; set; } = new();
    internal List<NaturaSoftSzamla> Szamlak { get; set; } = new();
    internal List<NaturaSoftBizTetel> BizonylatTetelek { get; set; } = new();
    internal List<NaturaSoftLeltar> Leltarak { get; set; } = new();
}

internal sealed class NaturaSoftImportForrasok
{
    /// <summary>
    /// All four sources are nullable, so callers must check which ones are present before using
    /// them.
    /// </summary>
    internal NaturaSoftTeljesCsomag? TeljesCsomag { get; set; }
    internal DataTable? ProductTable { get; set; }
    internal DataTable? PartnerTable { get; set; }
    internal DataTable? TransactionTable { get; set; }
}
