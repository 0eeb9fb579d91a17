/*
 * Holds the main window's NAV state. There are field groups for the incoming invoice store, the
 * outgoing list, the eÁFA window with its background load, and the saved list-view choice, plus a
 * few helpers. The incoming and outgoing refreshes each keep a running flag and a
 * CancellationTokenSource. MegjegyezNavNezetet saves which incoming view was opened last.
 * FrissitAktivNavBelepes checks that the window is still open and the issuer tax number is usable.
 * The partner check runs asynchronously and applies its result only if the same database is still
 * loaded.
 */
using System.Data;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>A főablak NAV-állapota: a bejövő és kimenő számlatár háttérfrissítése, az eÁFA háttérletöltés,
    /// a NAV-történeti egyeztetés és a NAV-nézetek (a MainWindow.xaml.ProgramLifecycle.cs és a MainWindow.NavBejovo.cs használja).</summary>
    public partial class MainWindow
    {
        private NavHalozatiTrigger? _navHalozatiTrigger;
        private readonly NavTortenetiEgyeztetesHattermunka _navTortenetiEgyeztetesHattermunka = new();

        private DataSet? navBejovoAdatbazis;
        private string navBejovoAdotorzs = "";
        private NavKornyezet navBejovoKornyezet;
        private NavBejovoTarolo? navBejovoTarolo;
        private NavBejovoTaroltAllapot? navBejovoAllapot;
        private string navBejovoUzenet = "";
        private bool navBejovoFolyamatban;
        private CancellationTokenSource? navBejovoMegszakitas;
        private NavBejovoSzamlakNezet navBejovoSzamlakNezet = null!;
        private NavEgyszeruParositasNezet? navEgyszeruParositasNezet;

        private DataSet? navKimenoAdatbazis;
        private string navKimenoAdoszam = "";
        private NavKornyezet navKimenoKornyezet;
        private IReadOnlyList<NavKimenoListaAdat> navKimenoAdatok = Array.Empty<NavKimenoListaAdat>();
        private string navKimenoUzenet = "";
        private bool navKimenoFut;
        private CancellationTokenSource? navKimenoMegszakitas;

        private NavEafaWindow? navEafaAblak;
        private Func<bool>? navEafaAktivProfil;
        private NavEafaHatterfeltoltes? navEafaHatter;
        private DispatcherTimer? navEafaProfilEllenorzo;

        private readonly string navNezetBeallitasFajlUt = Path.Combine(
            LeltarKozosUtvonalak.KozosBeallitasKonyvtarUt, "lista_nezetek.json");
        private bool? navReszletesNezet;

        /// <summary>A nyitott nyomtatóbeállítás-ablak (a NyomtatoBeallitasokMenu_Click egyetlen példányt tart nyitva).</summary>
        private NyomtatoBeallitasWindow? nyomtatoBeallitasAblak;

        /// <summary>Megjegyzi, hogy a NAV bejövő gomb legutóbb a részletes vagy az egyszerű nézetet nyitotta.</summary>
        private void MegjegyezNavNezetet(bool reszletes)
        {
            // The in-memory choice is set even if saving fails below. The file is rewritten only
            // when the stored value differs.
            navReszletesNezet = reszletes;
            var beallitasok = ListaNezetBeallitasTarolo.BetoltFajlbol(navNezetBeallitasFajlUt);
            if (beallitasok.NavBejovoReszletesNezet == reszletes) return;
            beallitasok.NavBejovoReszletesNezet = reszletes;
            try
            {
                ListaNezetBeallitasTarolo.MentFajlba(navNezetBeallitasFajlUt, beallitasok);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning("A NAV-nézet beállítása nem menthető: " + ex.Message);
            }
        }

        private static string NavSzinkronUzenet(NavSzamlaSzinkronAllapot? allapot, string uzenet,
            NavSzamlaSzinkronEredmeny? eredmeny)
            => allapot?.Uzenettel(uzenet, eredmeny) ?? uzenet;

        /// <summary>Igaz, ha a nyitott adatbázis kibocsátója (a saját cég) és a NAV-belépés még ugyanaz, mint
        /// amivel a NAV-ablak megnyílt.</summary>
        private bool FrissitAktivNavBelepes()
        {
            try
            {
                // Requires an 8-character issuer tax number. Returns false once the close
                // animation has played.
                return !closeAnimationPlayed && AktivKibocsatoAdotorzse().Length == 8;
            }
            catch (Exception ex) when (NavEafaProfilHiba(ex))
            {
                return false;
            }
        }

        /// <summary>Eladási munkalapon kiválasztott partner NAV-adatainak előellenőrzése és frissítése.</summary>
        private async void FrissitKivalasztottPartnerNavAdataitAsync(EladasiMunkalapAdatok adatok)
        {
            var db = _adatbazis;
            if (db == null || adatok?.PartnerId is not int partnerId) return;
            // When a test checker has been injected, it replaces the real pre-check, which queries
            // the taxpayer and saves the partner change.
            var eredmeny = PartnerNavEllenorzoTesztCelra != null
                ? await PartnerNavEllenorzoTesztCelra(db, partnerId)
                : await SzamlaPartnerNavEloellenorzesKezelo.EllenorizEsFrissitAsync(db, partnerId,
                    AdozoLekerdezeseAsync, () => MentPartnerModositast(db));
            // The database was captured before the await. If the window has closed or another
            // database has been loaded in the meantime, the result is dropped so it is not applied
            // to the wrong data.
            if (closeAnimationPlayed || !ReferenceEquals(db, _adatbazis)) return;
            AtvezetNyitottMunkalapokPartnerFrissiteset(eredmeny);
            if (eredmeny.Sikeres) FrissitAdatbazisFuggoNezeteket();
        }
    }
}
