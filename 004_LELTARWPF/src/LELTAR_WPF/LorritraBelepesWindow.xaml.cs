/*
 * Hosts a WebView2 browser in a dialog where the user signs in on an external site. After each
 * successful page load, each qualifying POST response, or a button click, it reads the site's
 * cookies and user agent and passes them to kapcsolat.BeleptetAsync; success closes the dialog
 * with DialogResult true. The connection's session-changed event closes it too once kapcsolat
 * reports signed in. The closed, checking and ellenorzesFuggoben flags coordinate these
 * asynchronous paths: closed is rechecked after awaits, checking stops overlapping checks, and a
 * request that arrives during a check is queued.
 */
using System.IO;
using System.Net;
using System.Windows;
using LELTAR.Shared;
using LELTAR_WPF.Lorritra;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LELTAR_WPF
{
    public partial class LorritraBelepesWindow : System.Windows.Window
    {
        /// <summary>
        /// The profile folder sits under the shared local settings directory; the browser is
        /// created in InPrivate mode.
        /// </summary>
        internal static string FelhasznaloiAdatKonyvtar =>
            Path.Combine(
                LeltarKozosUtvonalak.KozosHelyiBeallitasKonyvtarUt,
                "LORRITRA-WebView2");

        private readonly LorritraKatalogusKapcsolat kapcsolat;
        /// <summary>
        /// Cancelled when the window closes so a running sign-in call stops. It is disposed right
        /// after cancellation.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new();
        private bool closed;
        private bool checking;
        /// <summary>
        /// Set when a check is requested while one is running, so the finally block starts another
        /// check afterwards instead of dropping the request.
        /// </summary>
        private bool ellenorzesFuggoben;

        internal LorritraBelepesWindow(LorritraKatalogusKapcsolat kapcsolat)
        {
            this.kapcsolat = kapcsolat;
            InitializeComponent();
            Loaded += Inicializal;
            kapcsolat.MunkamenetValtozott += MunkamenetValtozott;
            // closed is set first so callbacks still pending see it. The token is cancelled before
            // it and the browser are disposed.
            Closed += (_, _) =>
            {
                closed = true;
                kapcsolat.MunkamenetValtozott -= MunkamenetValtozott;
                cancellation.Cancel();
                bongeszo.Dispose();
                cancellation.Dispose();
            };
        }

        /// <summary>
        /// Can be raised off the UI thread, so the work is marshalled to the dispatcher. Befejez
        /// rechecks both conditions because the window may close or the session may change before
        /// the queued call runs.
        /// </summary>
        private void MunkamenetValtozott(object? sender, EventArgs e)
        {
            if (closed || !kapcsolat.Bejelentkezett || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            void Befejez()
            {
                if (!closed && kapcsolat.Bejelentkezett)
                {
                    DialogResult = true;
                }
            }

            if (Dispatcher.CheckAccess())
            {
                Befejez();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)Befejez);
            }
        }

        /// <summary>
        /// An async void Loaded handler, so all exceptions must be caught here. The catch filters
        /// decide on closed whether to show an error.
        /// </summary>
        private async void Inicializal(object sender, RoutedEventArgs e)
        {
            try
            {
                bongeszo.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = FelhasznaloiAdatKonyvtar,
                    IsInPrivateModeEnabled = true
                };
                await bongeszo.EnsureCoreWebView2Async();
                // The window may have closed while the browser was initialising; nothing is
                // attached then.
                if (closed)
                {
                    return;
                }
                var core = bongeszo.CoreWebView2;
                // Autofill, password saving, host objects, web messages and dev tools are turned
                // off.
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.NavigationStarting += (_, args) =>
                {
                    // Every navigation, including links clicked in the page, is cancelled unless
                    // the URL parses as absolute and LorritraHtmlFeldolgozo.Link accepts it.
                    if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var cel)
                        || !LorritraHtmlFeldolgozo.Link(
                            cel,
                            args.Uri,
                            out var _))
                    {
                        args.Cancel = true;
                        allapot.Text =
                            "A belépési ablak csak a kanokft.hu oldalait nyitja meg.";
                    }
                };
                // Pop-up windows are swallowed, downloads cancelled and every permission request
                // denied.
                core.NewWindowRequested += (_, args) => args.Handled = true;
                core.DownloadStarting += (_, args) => args.Cancel = true;
                core.PermissionRequested += (_, args) =>
                    args.State = CoreWebView2PermissionState.Deny;
                core.NavigationCompleted += async (_, args) =>
                {
                    if (closed)
                    {
                        return;
                    }
                    // The manual button is enabled only after a successful load while no check is
                    // running.
                    belepesKeszGomb.IsEnabled =
                        args.IsSuccess && !checking;
                    if (args.IsSuccess)
                    {
                        await EllenorizBelepestAsync();
                    }
                    else
                    {
                        allapot.Text =
                            "A LORRITRA-oldal nem tölthető be. Próbálja meg később.";
                    }
                };
                core.WebResourceResponseReceived += async (_, args) =>
                {
                    // Only POST responses with status 200–399 to URLs that Link accepts against
                    // the site root trigger a check.
                    if (closed
                        || !string.Equals(
                            args.Request.Method,
                            HttpMethod.Post.Method,
                            StringComparison.OrdinalIgnoreCase)
                        || args.Response.StatusCode < (int)HttpStatusCode.OK
                        || args.Response.StatusCode
                            >= (int)HttpStatusCode.BadRequest
                        || !LorritraHtmlFeldolgozo.Link(
                            new Uri("https://kanokft.hu/"),
                            args.Request.Uri,
                            out var _))
                    {
                        return;
                    }
                    // A LORRITRA-űrlap beérkezett POST válaszával cookie-ba írhat;
                    // ez gyors visszajelzés a kézi ellenőrzés gomb mellé.
                    await EllenorizBelepestAsync();
                };
                core.Navigate("https://kanokft.hu/adatlap/");
            }
            catch (Exception) when (!closed)
            {
                allapot.Text =
                    "A belépési böngésző nem indítható. Ellenőrizze a Microsoft Edge " +
                    "WebView2 telepítését, majd próbálja újra.";
            }
            catch (Exception) when (closed)
            {
                // A felhasználó lezárta az ablakot, a befejezéshez nem kell hiba.
            }
        }

        private async void BelepesKesz_Click(object sender, RoutedEventArgs e)
        {
            await EllenorizBelepestAsync();
        }

        private async Task EllenorizBelepestAsync()
        {
            // Skipped once closed or before the browser core exists, so a click before
            // initialisation does nothing.
            if (closed || bongeszo.CoreWebView2 == null)
            {
                return;
            }
            // Reentrancy guard: a second request during a check only sets the pending flag.
            if (checking)
            {
                ellenorzesFuggoben = true;
                return;
            }
            checking = true;
            belepesKeszGomb.IsEnabled = false;
            // The button stays hidden during the check; only the network-error path shows it
            // again.
            belepesKeszGomb.Visibility = Visibility.Collapsed;
            allapot.Text =
                "A LORRITRA-bejelentkezés ellenőrzése…";
            var token = cancellation.Token;
            try
            {
                var ugynok = bongeszo.CoreWebView2.Settings.UserAgent;
                // The cookies are read for the site root and converted to System.Net cookies; the
                // user agent is passed along.
                var cookiek = await bongeszo.CoreWebView2.CookieManager.GetCookiesAsync(
                    "https://kanokft.hu/");
                // GetCookiesAsync takes no token, so cancellation is checked right after it.
                token.ThrowIfCancellationRequested();
                await kapcsolat.BeleptetAsync(
                    cookiek.Select(c => c.ToSystemNetCookie()),
                    token,
                    ugynok);
                if (!closed)
                {
                    DialogResult = true;
                }
            }
            catch (OperationCanceledException) when (closed)
            {
            }
            catch (LorritraMunkamenetLejartKivetel) when (!closed)
            {
                // An expired session means the user has not signed in yet. The button stays
                // collapsed, and the next load or POST response starts a new check.
                allapot.Text =
                    "Jelentkezzen be a LORRITRA-oldalon. Sikeres ellenőrzés után az ablak automatikusan bezárul.";
            }
            catch (Exception) when (!closed)
            {
                allapot.Text =
                    "A bejelentkezés nem ellenőrizhető. Ellenőrizze a hálózatot, majd indítsa újra az ellenőrzést.";
                belepesKeszGomb.Visibility = Visibility.Visible;
            }
            catch (Exception) when (closed)
            {
                // A lezárt ablakon nem kérünk és nem jelenítünk meg belépési hibát.
            }
            finally
            {
                // The finally block clears the guard and re-enables the button. A queued request
                // then runs exactly one more check, which can itself queue another.
                checking = false;
                if (!closed)
                {
                    belepesKeszGomb.IsEnabled = true;
                    if (ellenorzesFuggoben)
                    {
                        ellenorzesFuggoben = false;
                        await EllenorizBelepestAsync();
                    }
                }
            }
        }
    }
}
