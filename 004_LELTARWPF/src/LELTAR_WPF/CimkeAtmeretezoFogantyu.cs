namespace LELTAR_WPF;

/// <summary>A kijelölt címkeobjektum átméretező fogantyúi.</summary>
internal enum CimkeAtmeretezoFogantyu
{
    BalFelso,
    Felso,
    JobbFelso,
    Jobb,
    JobbAlso,
    Also,
    BalAlso,
    Bal
}
