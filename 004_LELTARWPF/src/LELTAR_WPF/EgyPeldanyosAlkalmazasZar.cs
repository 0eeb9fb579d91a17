using System.Threading;

namespace LELTAR_WPF;

/// <summary>
/// Nevvel ellatott mutexszel jelzi, hogy az alkalmazasbol mar fut-e egy peldany.
/// A mutexet csak az a peldany engedi el, amelyik letrehozta.
/// </summary>
internal sealed class EgyPeldanyosAlkalmazasZar : IDisposable
{
    private readonly Mutex mutex;
    private bool felszabaditva;

    private EgyPeldanyosAlkalmazasZar(Mutex mutex, bool megszerezve)
    {
        this.mutex = mutex ?? throw new ArgumentNullException(nameof(mutex));
        Megszerezve = megszerezve;
    }

    internal bool Megszerezve { get; }

    internal static EgyPeldanyosAlkalmazasZar Letrehoz(string mutexNev)
    {
        if (string.IsNullOrWhiteSpace(mutexNev))
            throw new ArgumentException("A mutex neve nem lehet üres.", nameof(mutexNev));
        // Initial ownership is granted only when this call creates the mutex, so the out flag also
        // tells whether this instance holds it.
        return new(new(true, mutexNev, out bool ujMutexLetrejott), ujMutexLetrejott);
    }

    public void Dispose()
    {
        if (felszabaditva)
            return;

        // Set first, so a throwing release is never retried.
        felszabaditva = true;
        try
        {
            // ReleaseMutex throws unless called by the owning thread, so dispose on the creating
            // thread.
            if (Megszerezve)
                mutex.ReleaseMutex();
        }
        finally
        {
            mutex.Dispose();
        }
    }
}
