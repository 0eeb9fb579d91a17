namespace LELTAR_WPF;

/// <summary>Egy félretett munkalapra adott válasz: a válasz adata és benne a kért munkalapművelet.</summary>
internal sealed class LapValaszok
{
    internal LapValaszok(LapValaszAdat adat)
    {
        Adat = adat ?? throw new ArgumentNullException(nameof(adat));
    }

    internal LapValaszAdat Adat { get; }
}

/// <summary>A válasz adata: mit kell a munkalappal tenni.</summary>
internal sealed record LapValaszAdat(LapValaszMuvelet MIT);

/// <summary>A kért munkalapművelet.</summary>
internal sealed record LapValaszMuvelet(MunkalapMuveletTipusa MUVELET);
