using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>A mentett eÁFA-szakaszokból és a számlatárból összeállított riport.</summary>
internal sealed record NavEafaRiport(
    NavEafaSor[] Sorok,
    NavEafaSzakasz[] Szakaszok,
    (DateOnly, DateOnly)[] HianyzoIdoszakok,
    bool HelyiOsszeallitas,
    NavEafaLefedettseg Bejovo,
    NavEafaLefedettseg Kimeno);
