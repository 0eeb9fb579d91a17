namespace LELTAR.NAV;

/// <summary>Az Online Nyugta API műveletei, ahogy a NavNyugtaKliens nyújtja őket.</summary>
public interface INavNyugtaKliens
{
    /// <summary>
    /// Every other operation takes a NavNyugtaToken, the type this returns.
    /// </summary>
    Task<NavNyugtaToken> AuthenticateAsync(NavNyugtaHitelesites adat, CancellationToken ct = default);

    Task EnsureSoftwareAsync(NavNyugtaToken token, string adoszam, string nev, CancellationToken ct = default);

    Task<IReadOnlyList<NavNyugtaAfaKategoria>> VatCategoriesAsync(NavNyugtaToken token, CancellationToken ct = default);

    Task<string> CreateAsync(NavNyugtaToken token, NavNyugtaOsszesites adat, CancellationToken ct = default);

    Task<string> ModifyAsync(NavNyugtaToken token, string id, NavNyugtaOsszesites adat, CancellationToken ct = default);

    Task InvalidateAsync(NavNyugtaToken token, string adoszam, string id, CancellationToken ct = default);

    /// <summary>
    /// oldal defaults to 1. The range is given as whole dates, with no time part.
    /// </summary>
    Task<NavNyugtaLista> ListAsync(NavNyugtaToken token, string adoszam, DateOnly tol, DateOnly ig,
        int oldal = 1, CancellationToken ct = default);

    Task<NavNyugtaReszlet> DetailAsync(NavNyugtaToken token, string adoszam, string id, CancellationToken ct = default);
}
