/*
 * Holds MainWindow's column tables and header captions, small row and setting helpers, and the
 * shutdown sequence, plus the logic that saves a goods-receipt worksheet, notifies the stock-value
 * windows and runs the incoming NAV invoice sync in the background. The sync and the UI share
 * state only through fields such as navBejovoMegszakitas and navBejovoAllapot, and those fields
 * are written only inside Dispatcher callbacks. Each callback first checks that the window, the
 * database, the request and the environment are still the ones that started the work.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using ExcelDataReader;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Timers;
using Microsoft.Win32;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.Collections;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System.Runtime.InteropServices;
using System.Windows.Xps.Serialization;
using LELTAR.Import;
using LELTAR_WPF.Lorritra;
namespace LELTAR_WPF
{
public partial class MainWindow : Window
{
/// <summary>
/// Lookups ignore case. Each table maps to the columns built by Oszlopok, except
/// "termek_cikkszamok", which maps to null, so any reader of this table must handle a null entry.
/// </summary>
private static readonly Dictionary<string, HashSet<string>> KeszletErtekForrasOszlopok = new(StringComparer.OrdinalIgnoreCase)
{
["leltar"] = Oszlopok("azonosito", "nev", "me", "mennyi"),
["tranzakciok"] = Oszlopok("tranzakcio_id", "termek_id", "termek_nev", "me",
"idopont", "keszletvaltozas", "netto_beszerzesi_egysegar", "kapcsolt_tipus", "kapcsolt_id"),
["bevetelezesek"] = Oszlopok("bevetelezes_id", "aru_beerkezese", "letrehozva", "lezart", "ervenytelenitve"),
["szamlak"] = Oszlopok("szamla_id", "eredeti_bizonylat_id", "korrekcio_tipus", "szallitolevel_id"),
["nyugtak"] = Oszlopok("nyugta_id", "eredeti_bizonylat_id", "korrekcio_tipus", "szallitolevel_id"),
["szallitolevelek"] = Oszlopok("szallitolevel_id", "szamla_id", "nyugta_id"),
["keszletkorrekciok"] = Oszlopok("keszletkorrekcio_id", "visszavonja_keszletkorrekcio_id"),
["termek_cikkszamok"] = null
};
private static readonly string[] OfflineTermekOszlopok = {
"azonosito", "nev", "me", "ar", "afa", "fad", "aktiv", "keszletkezelt" };
/// <summary>
/// Lookups ignore case, so "Netto" and "netto" both count as money columns.
/// </summary>
private static readonly ISet<string> PenzErtekOszlopNevek = new HashSet<string>(
StringComparer.OrdinalIgnoreCase)
{
"ar", "netto", "netto_egysegar", "netto_beszerzesi_egysegar",
"brutto_egysegar", "netto_vegosszeg", "brutto_vegosszeg", "netto_osszeg", "afa_osszeg",
"brutto_osszeg", "fizetendo_osszeg", "rendezett_osszeg", "rendezetlen_osszeg"
};
/// <summary>
/// Uses ordinal keys, so a column name must match a key exactly, including case, to get a caption.
/// </summary>
private static readonly IReadOnlyDictionary<string, string> TermekOszlopFejlecek =
new Dictionary<string, string>(StringComparer.Ordinal)
{
["ar"] = "Eladási ár",
["sajat_vonalkod"] = "saját vonalkód",
["cikkszamok"] = "cikkszámok",
["afa"] = "ÁFA",
["mennyi"] = "mennyiség",
["me"] = "m.e.",
["kat_str"] = "kategória",
["logikai_termek"] = "logikai termék",
["netto"] = "nettó besz.",
["aktiv"] = "aktív",
["hasznalva"] = "használva",
["leltarozando"] = "leltározandó",
["keszletkezelt"] = "készletkezelt",
["minimum_keszlet"] = "minimumkészlet",
["nem_kivanatos"] = "nem kívánatos"
};
/// <summary>
/// The "\n" in each caption splits a long header over two lines in the column header.
/// </summary>
private static readonly IReadOnlyDictionary<string, string> TranzakcioOszlopFejlecek =
new Dictionary<string, string>(StringComparer.Ordinal)
{
["netto_egysegar"] = "Nettó\negységár", ["netto_beszerzesi_egysegar"] = "Nettó beszerzési\negységár",
["bizonylat_sor_id"] = "Bizonylatsor\nazonosító", ["brutto_egysegar"] = "Bruttó\negységár",
["elviteli_rendezes"] = "Elviteli\nrendezés", ["eredeti_brutto_egysegar"] = "Eredeti bruttó\negységár",
["kedvezmeny_egyedi"] = "Egyedi\nkedvezmény", ["fizetett_osszeg"] = "Fizetett\nösszeg",
["csomag_mennyiseg"] = "Csomag\nmennyiség", ["csomag_netto_egysegar"] = "Csomag nettó\negységár",
["csomag_darabszam"] = "Csomag\ndarabszám", ["csomag_azonosito"] = "Csomag\nazonosító"
};
/// <summary>
/// Passes ujra: true on every restart from this path.
/// </summary>
private void NavKimenoFrissitesInditasa() => InditNavKimenoHatterfrissitest(_adatbazis, ujra: true);
private void NavKimenoFrissitesLeallitasa() => navKimenoMegszakitas?.Cancel();
/// <summary>
/// Removes the native message hook and cancels both NAV syncs before stopping the incoming view.
/// The clean-shutdown signal goes to App only when szabalyosBezarasEngedelyezve was set.
/// </summary>
private void MainWindow_Closed(object? sender, EventArgs e)
{
EltavolitNativAblakUzenetKezelot();
navBejovoMegszakitas?.Cancel();
navKimenoMegszakitas?.Cancel();
navBejovoSzamlakNezet?.Leallit();
if (szabalyosBezarasEngedelyezve) ((App?)Application.Current)?.JelziSzabalyosLeallast();
}
private bool LegfeljebbEgyBeszallito(int termekId) => BeszallitoKapcsolatokSzama(termekId) <= 1;
private bool VanBeszallito(int termekId) => BeszallitoKapcsolatokSzama(termekId) > 0;
/// <summary>
/// A null preview also counts as hidden, because null never equals Visibility.Visible.
/// </summary>
private bool SzallitolevelEloNezetRejtett() => szallitolevelEloNezet?.Visibility != Visibility.Visible;
private sealed record MentetlenMunkalapListaElem(string Kulcs, string Felirat);
/// <summary>
/// Converts only string keys that, once trimmed, are found in rovidNevek. Any other value,
/// including a non-string, passes through unchanged. ConvertBack returns Binding.DoNothing, so the
/// binding never writes back to its source.
/// </summary>
private sealed class BeszerzesiForrasNevKonverter(
IReadOnlyDictionary<string, string> rovidNevek) : System.Windows.Data.IValueConverter
{
public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
=> value is string kulcs && rovidNevek.TryGetValue(kulcs.Trim(), out string? rovid)
? rovid : value;
public object ConvertBack(object value, Type targetType, object parameter,
System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}
private static CimkeSablonSzerkesztoPanel UjCimkeSablonSzerkesztoPanel(DataSet adatbazis) =>
new CimkeSablonSzerkesztoPanel(adatbazis);
private static void MentPartnerModositast(DataSet db) => SqliteAdatbazisService.MentPartnerModositastAtomikusan(db, false);
private static void MentPartnerModositastJelolve(DataSet db) => SqliteAdatbazisService.MentPartnerModositastAtomikusan(db, true);
/// <summary>
/// The row state is checked first because reading a field of a Deleted DataRow throws in ADO.NET.
/// </summary>
private static bool ElerhetoTermekSor(DataRowView nezetSor) => nezetSor.Row.RowState != DataRowState.Deleted
&& !nezetSor.Row.IsNull("azonosito");
private static int TermekAzonosito(DataRowView nezetSor) => Convert.ToInt32(nezetSor.Row["azonosito"]);
private static Task<NavAdozoAdatok> AdozoLekerdezeseAsync(string adoszam, CancellationToken token) =>
NavTesztBekuldo.LekerdezAdozotAsync(adoszam, NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet(), token);
/// <summary>
/// Rows that are Deleted or Detached are rejected before kat_str is read.
/// </summary>
private static bool VanKategoria(DataRow sor) => sor.RowState != DataRowState.Deleted
&& sor.RowState != DataRowState.Detached && !sor.IsNull("kat_str");
/// <summary>
/// A DBNull value converts to an empty string, which KitoltottKategoria then treats as not filled.
/// </summary>
private static string? Kategoria(DataRow sor) => Convert.ToString(sor["kat_str"]);
private static bool KitoltottKategoria(string? kategoria) => !string.IsNullOrWhiteSpace(kategoria);
/// <summary>
/// Nests three save wrappers: MentBontottKodokkal is outermost, then MentPiszkozatLezarassal,
/// optionally wrapped in MentTorolhetoTermekekkel. The atomic SQLite save runs innermost. When
/// piszkozatLezarasa is false, the key, type and source id all stay null. For example, with no
/// BontottUjNavTermekek but two BontottNavKodForrasok, navTermeketBont is false and
/// navTorzsKapcsolatValtozik is true.
/// </summary>
private void MentBevetelezesiMunkalapot(BevetelezesiMunkalapAdatok adatok, bool piszkozatLezarasa)
{
string? kulcs = piszkozatLezarasa ? adatok.PiszkozatKulcs : null;
string? tipus = piszkozatLezarasa ? "Bevetelezes" : null;
int? forrasId = piszkozatLezarasa ? adatok.BevetelezesId : null;
bool navTermeketBont = adatok.BontottUjNavTermekek.Length != 0;
bool navTorzsKapcsolatValtozik = navTermeketBont || adatok.BontottNavKodForrasok.Length != 0;
NavBejovoCikkszamKotesKezelo.MentBontottKodokkal(
_adatbazis, adatok.BontottNavKodForrasok, () =>
{
if (!navTermeketBont)
{
MentPiszkozatLezarassal(kulcs, () =>
SqliteAdatbazisService.MentBevetelezestAtomikusan(
_adatbazis,
navTorzsKapcsolatValtozik: navTorzsKapcsolatValtozik), tipus, forrasId);
return;
}
// Split new NAV products go through the deletable-product path. Products used by open worksheets
// or correction drafts are passed in as protected, along with the worksheet keys tied to this
// source.
CsoportosTermekMuveletKezelo.MentTorolhetoTermekekkel(
_adatbazis, adatok.BontottUjNavTermekek,
munkalapKezelo.NyitottMunkalapTermekAzonositok()
.Concat(navBejovoSzamlakNezet.JavitasiPiszkozatTermekei(_adatbazis)),
() => MentPiszkozatLezarassal(kulcs, () =>
SqliteAdatbazisService.MentBevetelezestAtomikusan(
_adatbazis,
navTorzsKapcsolatValtozik: navTorzsKapcsolatValtozik), tipus, forrasId),
MunkalapPiszkozatKapcsolatKezelo.KulcsokForrashoz(
_adatbazis, tipus, forrasId, kulcs).ToHashSet());
});
}
/// <summary>
/// A null adatok gives null, which never equals an int, so the result is false.
/// </summary>
private static bool AzonosBevetelezes(BevetelezesiMunkalapAdatok? adatok, int bevetelezesId) =>
adatok?.BevetelezesId == bevetelezesId;
/// <summary>
/// The open-worksheet products, the correction-draft products (none when the view is null) and the
/// extra ids are joined with deferred Concat. The caller enumerates the result.
/// </summary>
private IEnumerable<int> KeszitTermekTorlesVedelmet(IEnumerable<int> tovabbiVedettTermekek)
{
IEnumerable<int> munkalapokTermekei = munkalapKezelo.NyitottMunkalapTermekAzonositok();
IEnumerable<int> javitasiTermekek = navBejovoSzamlakNezet?
.JavitasiPiszkozatTermekei(_adatbazis) ?? Array.Empty<int>();
return munkalapokTermekei
.Concat(javitasiTermekek)
.Concat(tovabbiVedettTermekek);
}
private void MentTorlesekAtomikusan()
=> SqliteAdatbazisService.MentTermekTorleseketAtomikusan(_adatbazis);
/// <summary>
/// Does nothing unless adatbazis is the dataset being watched. Each window is signalled only if it
/// is still the instance held in the matching field. For example, a FIFO window that has since been
/// replaced matches neither keszletErtekAblak nor arvisszakeresesesKeszletErtekAblak and is
/// skipped.
/// </summary>
private void KeszletertekAblakokErtesitese(DataSet adatbazis,
bool torteneti, NapiKeszletertekGrafikonWindow? tortenetiAblak,
bool mennyisegi, KeszlettortenetWindow? mennyisegiAblak,
bool fifo, FifoKeszletErtekWindow?[] ablakok)
{
if (!ReferenceEquals(adatbazis, keszletErtekFigyeltAdatbazis)) return;
if (torteneti && tortenetiAblak is not null
&& ReferenceEquals(tortenetiAblak, napiKeszletertekGrafikonAblak))
NapiKeszletertekFeldolgozo.JelezAdatvaltozast();
if (mennyisegi && mennyisegiAblak is not null
&& ReferenceEquals(mennyisegiAblak, keszlettortenetAblak))
keszlettortenetFeldolgozo.JelezAdatvaltozast();
if (!fifo) return;
foreach (FifoKeszletErtekWindow? ablak in ablakok)
if (ablak is not null
&& (ReferenceEquals(ablak, keszletErtekAblak)
|| ReferenceEquals(ablak, arvisszakeresesesKeszletErtekAblak)))
ablak.JelezAdatvaltozast();
}
/// <summary>
/// Gives true only if the window is not closing, db is the current database, the issuer settings
/// load with no shared-connection error, the issuer id and tax-number stem still match, and the
/// active environment equals kornyezet.
/// </summary>
private bool NavKimenoHatterfrissitesErvenyes(
DataSet db,
SzamlakibocsatoBeallitasok ceg,
string adoszam,
NavKornyezet kornyezet)
{
try
{
if (!closeAnimationPlayed && ReferenceEquals(db, _adatbazis)
&& SzamlakibocsatoBeallitasTarolo.TryBetolt(out SzamlakibocsatoBeallitasok aktualisCeg, out _)
&& string.IsNullOrWhiteSpace(SzamlakibocsatoBeallitasTarolo.KozosKapcsolat?.AllapotHiba)
&& ceg.CegAzonosito == aktualisCeg.CegAzonosito
&& adoszam == LeltarKibocsatoAdatbazis.Adotorzs(aktualisCeg.Adoszam))
return NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet() == kornyezet;
return false;
}
catch (Exception ex) when (NavAdoszamlaAdatok.Hibakezelheto(ex))
{
return false;
}
}
/// <summary>
/// Loads the stored incoming invoices, shows them right away, then syncs with NAV while reporting
/// progress. The locals tarolo, allapot, szinkronAllapot and utolsoUzenet are shared by the
/// callbacks below.
/// </summary>
private async Task FrissitNavBejovotHatterben(DataSet db, CancellationTokenSource keres,
string adotorzs, NavKornyezet kornyezet, CancellationToken token)
{
NavBejovoTarolo? tarolo = null;
NavBejovoTaroltAllapot? allapot = null;
NavSzamlaSzinkronAllapot? szinkronAllapot = null;
string utolsoUzenet = "";
// Queues the UI update at Background priority and does nothing once dispatcher shutdown has begun.
void Kozvetit(NavBejovoTaroltAllapot? aktualisAllapot, string uzenet, bool fut)
{
if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
Dispatcher.BeginInvoke(new Action(() =>
{
// Drops stale updates: a closed window, a replaced database, a newer request in
// navBejovoMegszakitas, a different issuer or a changed environment all stop this update from
// overwriting the newer state.
if (closeAnimationPlayed || !ReferenceEquals(db, _adatbazis)
|| !ReferenceEquals(keres, navBejovoMegszakitas)
|| !AzonosAktivKibocsato(adotorzs)
|| NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet() != kornyezet)
return;
navBejovoTarolo = tarolo;
navBejovoAllapot = aktualisAllapot;
navBejovoUzenet = uzenet;
navBejovoFolyamatban = fut;
FrissitBejovoNavNezeteket();
}), DispatcherPriority.Background);
}
string SzinkronUzenet(string uzenet, NavSzamlaSzinkronEredmeny? eredmeny)
=> NavSzinkronUzenet(szinkronAllapot, uzenet, eredmeny);
try
{
tarolo = new NavBejovoTarolo(
Path.Combine(LeltarKozosUtvonalak.GyokerKonyvtarUt, "NAV-bejovo"), adotorzs, kornyezet);
allapot = tarolo.Betolt();
szinkronAllapot = NavSzamlaSzinkronAllapot.Betoltott("Bejövő", allapot);
Kozvetit(
allapot, SzinkronUzenet("A helyi számlák betöltve. NAV-frissítés…", null), true);
// Stops before creating the querier if cancellation was requested while the local data loaded.
token.ThrowIfCancellationRequested();
using NavBejovoLekerdezo lekerdezo =
NavTesztBekuldo.LetrehozBejovoLekerdezot(kornyezet, adotorzs);
// Because of ConfigureAwait(false), the callbacks and the code after this line may run off the UI
// thread, which is why every UI update goes through Kozvetit.
await new NavBejovoSzinkron(tarolo, lekerdezo.ListaAsync, lekerdezo.ReszletAsync, "Bejövő", null)
.FuttatAsync(
mostUtc: DateTime.UtcNow,
frissites: (aktualisAllapot, uzenet) =>
{
// Keeps the last message so that a later allapotValtozott callback can publish it again along with
// the new sync state.
utolsoUzenet = uzenet;
allapot = aktualisAllapot;
Kozvetit(aktualisAllapot, uzenet, true);
},
token,
allapotValtozott: aktualisSzinkron =>
{
szinkronAllapot = aktualisSzinkron;
Kozvetit(allapot, utolsoUzenet, true);
})
.ConfigureAwait(false);
// Publishes the final state with fut set to false, which marks the sync as finished.
Kozvetit(allapot, SzinkronUzenet(utolsoUzenet, null), false);
}
catch (OperationCanceledException) when (token.IsCancellationRequested)
{
Kozvetit(allapot, SzinkronUzenet("A mentett számlák megmaradtak.",
NavSzamlaSzinkronEredmeny.Megszakadt), false);
}
catch (Exception ex)
{
Kozvetit(allapot, SzinkronUzenet("A NAV-frissítés nem sikerült: "
+ RovidHibaUzenet(ex), NavSzamlaSzinkronEredmeny.Sikertelen), false);
}
finally
{
// The field is cleared only if it still holds this request, so a newer request's source is never
// lost. When the dispatcher is shutting down, the source is disposed directly.
if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
{
Dispatcher.BeginInvoke(new Action(() =>
{
if (ReferenceEquals(keres, navBejovoMegszakitas))
navBejovoMegszakitas = null;
keres.Dispose();
}), DispatcherPriority.Background);
}
else
keres.Dispose();
}
}
}
}
