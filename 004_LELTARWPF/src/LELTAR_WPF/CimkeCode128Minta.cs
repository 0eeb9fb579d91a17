namespace LELTAR_WPF;

/// <summary>Egy Code 128 szimbólum: értéke és a sáv/köz elemszélességek modulban (sávval kezdődik).</summary>
internal sealed record CimkeCode128Szimbolum(int Ertek, IReadOnlyList<int> ElemSzelessegek);

/// <summary>
/// Egy kódolt Code 128 vonalkód mintája: a szimbólumok (start, adat, ellenőrző, stop) és a két oldali
/// quiet zone modulban; a teljes hossz a quiet zone-okkal együtt értendő.
/// </summary>
internal sealed class CimkeCode128Minta
{
    internal CimkeCode128Minta(IReadOnlyList<CimkeCode128Szimbolum> szimbolumok, int balQuietZoneModulok, int jobbQuietZoneModulok)
    {
        Szimbolumok = szimbolumok;
        BalQuietZoneModulok = balQuietZoneModulok;
        JobbQuietZoneModulok = jobbQuietZoneModulok;
    }

    public IReadOnlyList<CimkeCode128Szimbolum> Szimbolumok { get; }
    public int BalQuietZoneModulok { get; }
    public int JobbQuietZoneModulok { get; }
    public int SzimbolumModulhossz => Szimbolumok.Sum(s => s.ElemSzelessegek.Sum());
    public int TeljesModulhossz => BalQuietZoneModulok + SzimbolumModulhossz + JobbQuietZoneModulok;
}
