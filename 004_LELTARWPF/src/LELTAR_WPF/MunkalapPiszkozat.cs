namespace LELTAR_WPF;

/// <summary>Egy munkalap mentett piszkozata: a munkalap_piszkozat tábla egy sora (kulcs, típus, állapot JSON).</summary>
internal sealed record MunkalapPiszkozat(string Kulcs, string Tipus, string AllapotJson);
