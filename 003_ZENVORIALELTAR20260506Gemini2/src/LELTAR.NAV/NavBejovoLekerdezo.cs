/*
 * Bundles a delegate that lists invoice summaries for a UTC time window, a delegate that fetches
 * the full invoice for one summary, and a disposable resource that the instance owns. ListaAsync
 * and ReszletAsync simply forward to those delegates. Dispose releases only the resource.
 */
using System.Threading;

namespace LELTAR.NAV;

public sealed class NavBejovoLekerdezo : IDisposable
{
    private readonly IDisposable eroforras;
    private readonly Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<NavSzamlaKivonat>>> lista;
    private readonly Func<NavSzamlaKivonat, CancellationToken, Task<NavBejovoSzamla>> reszlet;

    /// <summary>
    /// The constructor is internal, so only code in this assembly can supply the delegates and the
    /// resource they are paired with.
    /// </summary>
    internal NavBejovoLekerdezo(string adoszam, IDisposable eroforras,
        Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<NavSzamlaKivonat>>> lista,
        Func<NavSzamlaKivonat, CancellationToken, Task<NavBejovoSzamla>> reszlet)
        => (Adoszam, this.eroforras, this.lista, this.reszlet) = (adoszam, eroforras, lista, reszlet);

    public string Adoszam { get; }

    public Task<IReadOnlyList<NavSzamlaKivonat>> ListaAsync(DateTime tolUtc, DateTime igUtc, CancellationToken token)
        => lista(tolUtc, igUtc, token);

    public Task<NavBejovoSzamla> ReszletAsync(NavSzamlaKivonat szamla, CancellationToken token)
        => reszlet(szamla, token);

    public void Dispose() => eroforras.Dispose();
}
