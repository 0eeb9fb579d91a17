namespace LELTAR_WPF;

/// <summary>A biztonsági mentés beállításai: a mentések mappája és az utolsó napi automatikus mentés napja.</summary>
internal sealed class BiztonsagiMentesBeallitasok
{
    public string? MentesiKonyvtarUt { get; set; }
    public string? UtolsoAutomatikusMentesNap { get; set; }
}
