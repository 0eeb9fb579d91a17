namespace LELTAR_WPF;

/// <summary>
/// Adatbázis-művelet háttérben futtatása folyamatjelzővel: a műveletet a megadott számú kísérlettel indítja,
/// és csak az utolsó sikertelen kísérlet hibáját adja tovább.
/// </summary>
internal sealed class HatteresinekEreszteDB
{
    private readonly IProgress<string> folyamat;

    internal HatteresinekEreszteDB(IProgress<string> folyamat)
    {
        this.folyamat = folyamat ?? throw new ArgumentNullException(nameof(folyamat));
    }

    internal async Task Inditas(Func<IProgress<string>, CancellationToken, Task> muvelet, int kiserletek)
    {
        ArgumentNullException.ThrowIfNull(muvelet);
        if (kiserletek < 1)
            throw new ArgumentOutOfRangeException(nameof(kiserletek));

        for (int kiserlet = 1; ; kiserlet++)
        {
            try
            {
                await muvelet(folyamat, CancellationToken.None);
                return;
            }
            catch (IOException) when (kiserlet < kiserletek)
            {
                folyamat.Report("Újrapróbálás (" + (kiserlet + 1) + "/" + kiserletek + ")");
            }
        }
    }
}
