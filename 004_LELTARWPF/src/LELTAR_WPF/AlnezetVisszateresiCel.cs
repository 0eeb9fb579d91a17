namespace LELTAR_WPF;

/// <summary>
/// Egy alnézetből (bizonylat, bevételezés, szállítólevél) való visszatérés célja:
/// a főnézet kulcsa, a visszatérő gomb felirata és a visszatérést végző művelet.
/// </summary>
public sealed class AlnezetVisszateresiCel
{
    private readonly Action visszateres;

    internal AlnezetVisszateresiCel(string fonezetKulcs, string gombFelirat, Action visszateres)
    {
        FonezetKulcs = fonezetKulcs;
        GombFelirat = gombFelirat;
        // A null action throws at construction, so Visszater never calls a null delegate; the key
        // and label are not checked.
        this.visszateres = visszateres ?? throw new ArgumentNullException(nameof(visszateres));
    }

    internal string FonezetKulcs { get; }

    internal string GombFelirat { get; }

    internal void Visszater() => visszateres();
}
