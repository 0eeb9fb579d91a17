/*
 * Loads the advance-payment and final-invoice links for the currently listed invoices and
 * refreshes their display. Invoice details are read in the background, then combined with the
 * saved links and the automatically detected ones, and saved unless the licence is read-only. A
 * run counter and a cancellation source let each new call supersede an earlier one.
 */
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Automation;
using LELTAR.NAV;
using LELTAR_WPF.Licenc;
namespace LELTAR_WPF;

/// <summary>
/// NAV bejövő számlák nézete.
/// </summary>
public partial class NavBejovoSzamlakNezet : UserControl
{
    /// <summary>
    /// Háttérben betölti az előleg- és végszámla-kapcsolatokat, kiegészíti az
    /// automatikusan felismertekkel, majd (ha a licenc engedi) menti őket.
    /// </summary>
    private async void FrissitElolegUgyleteket()
    {
      // Reruns itself on the UI thread, since it uses the control's fields; during dispatcher
      // shutdown the call is dropped.
      if (SynchronizationContext.Current is not DispatcherSynchronizationContext || !Dispatcher.CheckAccess())
      {
        if (!Dispatcher.HasShutdownStarted)
        {
          Dispatcher.BeginInvoke(new Action(FrissitElolegUgyleteket));
        }
        return;
      }
      // Each run takes a new number and cancels the previous one; later checks compare this number
      // to spot a newer run.
      int olvasas = ++ugyletOlvasas;
      ugyletOlvasasMegszakitas?.Cancel();
      var cancellation = new CancellationTokenSource();
      ugyletOlvasasMegszakitas = cancellation;
      NavBejovoTarolo cache = tarolo;
      DataSet db = adatbazis;
      if (cache == null || db == null)
      {
        cancellation.Dispose();
        ugyletOlvasasMegszakitas = null;
        return;
      }
      // The digests are copied here, on the UI thread, so the background query does not enumerate
      // the live collection.
      string[] digests = kivonatok.ToArray();
      ugyletAllapot = null;
      ugyletTarolo = null;
      ugyletBizonylatok = Array.Empty<NavUgyletBizonylat>();
      ugyletHiba = "Ügyletkapcsolatok betöltése…";
      MutatElolegUgyletet();
      try
      {
        try
        {
          string kulcs = adatbazisKulcsLekero();
          // Only digests with stored details are read, and cancellation is checked before each
          // detail is read.
          NavUgyletBizonylat[] bizonylatok = await Task.Run(() => digests
            .Select(NavBejovoTarolo.Kivonat)
            .Where(cache.VanReszlet)
            .Select(k =>
            {
              cancellation.Token.ThrowIfCancellationRequested();
              return new NavUgyletBizonylat(k, cache.Reszlet(k, false));
            })
            .ToArray(), cancellation.Token);
          // If the view closed, a newer run began, or the data source, store or key changed during
          // the await, the results are discarded.
          if (bezarva || olvasas != ugyletOlvasas || db != forras() || !ReferenceEquals(cache, tarolo) || kulcs != adatbazisKulcsLekero())
          {
            return;
          }
          var store = new NavBevetelezesParositasTarolo(Path.Combine(kapcsolatokGyokere, "ElolegUgyletek"), cache.Azonossag, kulcs);
          NavBevetelezesKapcsolatok betoltott = store.Betolt();
          // Example: saved {A}, detected {A,B,C}, excluded {C} gives {A,B}.
          NavElolegUgyletKapcsolat[] ugyletek = betoltott.ElolegUgyletek
            .Concat(NavElolegUgyletKezelo.Automatikus(bizonylatok, betoltott.ElolegUgyletek).Except(betoltott.ElolegUgyletKizarasok))
            .Distinct()
            .ToArray();
          // With a read-only licence the list stays in memory only; otherwise the state returned
          // by the save is used.
          ugyletAllapot = BizonylatLicencKapu.Aktiv?.HasznalatiAllapot().Mod == LicencHasznalatiMod.CsakOlvashato
            ? betoltott with { ElolegUgyletek = ugyletek }
            : store.MentElolegUgyleteket(betoltott, ugyletek, betoltott.ElolegUgyletKizarasok);
          ugyletTarolo = store;
          ugyletBizonylatok = bizonylatok;
          ugyletHiba = null;
        }
        catch (OperationCanceledException)
        {
          return;
        }
        catch (Exception ex)
        {
          // Errors from an outdated run are ignored so they cannot overwrite a newer run's state.
          if (olvasas != ugyletOlvasas || db != forras() || !ReferenceEquals(cache, tarolo))
          {
            return;
          }
          ugyletHiba = "Az ügyletkapcsolatok nem tölthetők be: " + ex.Message;
        }
      }
      finally
      {
        // The field is cleared only if no newer run has replaced it.
        if (ugyletOlvasasMegszakitas == cancellation)
        {
          ugyletOlvasasMegszakitas = null;
        }
        cancellation.Dispose();
      }
      MutatElolegUgyletet();
    }
}
