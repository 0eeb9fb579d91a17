namespace LELTAR_WPF;

/// <summary>Az Excel-bevételezési sor helyi menüjének engedélyezett műveletei.</summary>
internal sealed class ExcelBevetelezesSorMuveletAllapot
{
    internal bool ModositasEngedelyezett { get; init; }
    internal bool TermekKotesBontasaEngedelyezett { get; init; }
    internal bool TermekKeresoEngedelyezett { get; init; }
    internal bool VonalkodUtkozesEngedelyezett { get; init; }
    internal bool SzallitasiKoltsegAtviheto { get; init; }
    internal bool CsomagolasiKoltsegAtviheto { get; init; }
    internal bool EgyebKoltsegAtviheto { get; init; }
}

/// <summary>Kiértékeli, mely műveletek érhetők el egy Excel-bevételezési soron.</summary>
internal static class ExcelBevetelezesSorMuveletEllenoriz
{
    internal static ExcelBevetelezesSorMuveletAllapot Ertekel(ExcelBevetelezesImportAllapot allapot, ExcelBevetelezesSorModel sor)
    {
        if (allapot is null || sor is null || !allapot.Sorok.Contains(sor))
        {
            return new ExcelBevetelezesSorMuveletAllapot();
        }

        bool kotott = sor.TermekId.HasValue;
        bool koltsegAtviheto = !allapot.MappingNyitva && !allapot.AzonositasFolyamatban;
        return new ExcelBevetelezesSorMuveletAllapot
        {
            ModositasEngedelyezett = kotott,
            TermekKotesBontasaEngedelyezett = kotott,
            TermekKeresoEngedelyezett = true,
            VonalkodUtkozesEngedelyezett = sor.MindenVonalkod.Count > 0,
            SzallitasiKoltsegAtviheto = koltsegAtviheto,
            CsomagolasiKoltsegAtviheto = koltsegAtviheto,
            EgyebKoltsegAtviheto = koltsegAtviheto
        };
    }
}
