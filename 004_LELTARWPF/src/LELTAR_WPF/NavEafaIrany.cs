namespace LELTAR_WPF;

/// <summary>Egy eÁFA-bizonylat iránya a cég felől nézve.</summary>
internal enum NavEafaIrany
{
    /// <summary>
    /// Set when the company is both or neither supplier and customer.
    /// </summary>
    Ismeretlen,
    Bejovo,
    Kimeno
}
