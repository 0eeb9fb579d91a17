namespace LELTAR_WPF.Licenc;

/// <summary>Licencérvényesítő végpont válasza vagy a lokális futtatáshoz használt nem titkos eredménye.</summary>
internal sealed record LicencMuveletEredmeny(LicencMuveletKod Kod, LicencAllapot Allapot,
    string? SzerverKod = null, string? KeresAzonosito = null,
    DateTimeOffset? UjraprobalhatoUtc = null);
