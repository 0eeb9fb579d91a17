namespace LELTAR_WPF;

// Melyik járulékos költségmezőbe kerül az Excel járulékos sorának összege.
internal enum ExcelJarulekosCel
{
    Szallitas,
    Csomagolas,
    /// <summary>
    /// Catch-all for costs that are neither shipping nor packaging.
    /// </summary>
    Egyeb
}
