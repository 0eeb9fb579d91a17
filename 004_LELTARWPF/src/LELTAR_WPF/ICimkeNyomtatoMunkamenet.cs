namespace LELTAR_WPF;

/// <summary>Egy megnyitott nyomtató-eszközkörnyezet: a driver nyomtatható területe printerpontban, és egy címke nyomtatása.</summary>
internal interface ICimkeNyomtatoMunkamenet : IDisposable
{
    int PrintableWidth { get; }
    int PrintableHeight { get; }
    int Nyomtat(CimkeRaszterKep kep, CimkeNyomtatasCel cel);
}
