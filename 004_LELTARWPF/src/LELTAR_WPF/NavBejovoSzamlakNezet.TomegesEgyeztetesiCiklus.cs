/*
 * Runs one bulk pass that pairs NAV incoming invoices with stock receipts automatically and writes
 * the resulting links through the pairing store. It takes snapshots of the database, the detail
 * cache, the store and the input version. It then collects proposals for the invoice rows that are
 * not already in a shared or code-saved link, keeps only the unambiguous ones, and checks and
 * applies each one in turn. Between rows it yields to the dispatcher, and a local predicate stops
 * the pass as soon as the input version or any snapshotted reference changes. The status label
 * shows progress, waiting reasons and price differences. The closing finally block refreshes the
 * view and schedules the next pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>A NAV-nyilvántartás nézete.</summary>
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>
        /// Every exit path passes through the outer finally block. That block clears
        /// tomegesEgyeztetesFut and normally reschedules, so a return anywhere inside the pass
        /// still lets the next pass start.
        /// </summary>
        private async Task FuttatTomegesEgyeztetesiCiklustAsync()
        {
            // No pass starts if one is already running, in worksheet mode, after closing, with a
            // read-only licence, or while any of the four collaborators is missing.
            if (tomegesEgyeztetesFut || BevetelezesiMunkalapMod || bezarva || adatbazis == null ||
                tarolo == null || parositasTarolo == null || kapcsolatok == null || LicencCsakOlvashato) return;

            KovetTomegesAdatbazist();
            // These snapshots are what AktualisTomegesFeldolgozas compares against. Replacing any
            // of the fields, or bumping tomegesBemenetVerzio, makes the running pass stop at its
            // next check.
            var verzio = tomegesBemenetVerzio;
            var db = adatbazis;
            var cache = tarolo;
            var store = parositasTarolo;
            tomegesEgyeztetesFut = true;
            bool valtozott = false;
            bool frissKapcsolatiVersenyMiatt = false;
            bool frissitesHibaval = false;
            bool befejezett = false;
            int feldolgozott = 0;
            int megtalalt = 0;
            var varakozok = new Dictionary<string, string>();
            var arkulonbsegek = new List<string>();
            try
            {
                // If any tracked table still holds a row with an unsaved change, the pass does
                // nothing. It sets tomegesMentesreVar so that the finally block leaves this
                // message in place instead of overwriting it with the restart text.
                if (tomegesKovetettTablak.Any(t => t.Rows.Cast<DataRow>().Any(TomegesMentesreVaroValtozas)))
                {
                    tomegesMentesreVar = true;
                    automatikusParositasAllapot.Text =
                        "A párosítás a mentetlen módosítások rendezésére vár.";
                    automatikusParositasAllapot.ToolTip = null;
                    automatikusParositasAllapot.Visibility = Visibility.Visible;
                    return;
                }

                tomegesVedettJeloltek.Clear();
                // The links are reloaded from the store first, so the whole pass works from one
                // known revision. The later store checks are measured against this revision.
                kapcsolatok = store.Betolt();
                tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
                var kezdoAllapot = kapcsolatok;
                // ToDictionary throws on a duplicate BevetelezesId. That exception falls into the
                // general catch and stops automatic reconciliation.
                var kezdoKapcsolatok = kezdoAllapot.Kapcsolatok
                    .ToDictionary(kapcsolat => kapcsolat.BevetelezesId);
                // Invoices already in a shared link or in a link with saved code matches are left
                // out of the search completely.
                var kihagyottSzamlak = kezdoAllapot.Kapcsolatok
                    .Where(kapcsolat => kapcsolat.Megosztott || NavMentettKodEgyezes.Mentett(kapcsolat)).Select(k => k.NavSzamlaKulcs)
                    .ToHashSet();
                var kapcsolodoSzamlak = kezdoAllapot.Kapcsolatok.Select(k => k.NavSzamlaKulcs).ToHashSet();
                var metaadatok = BevetelezesListaKezelo.KeszitListat(db).ToArray();
                var kereso = new NavAutomatikusParKereso(db);
                var javaslatok = new List<NavAutomatikusParJavaslat>();
                var reszletNelkuliek = new List<NavSzamlaKivonat>();
                // navSorok holds the invoice rows that can still be searched: OsszesSzamlasor
                // minus the skipped keys.
                var navSorok = OsszesSzamlasor.Where(n => !kihagyottSzamlak.Contains(
                    NavBejovoTarolo.SzamlaKulcs(n.Kivonat))).ToArray();
                automatikusParositasAllapot.Visibility = Visibility.Visible;
                automatikusParositasAllapot.ToolTip = null;
                for (int i = 0; i < navSorok.Length; i++)
                {
                    var sor = navSorok[i];
                    if (!AktualisTomegesFeldolgozas()) return;
                    automatikusParositasAllapot.Text =
                        $"Párkeresés: {i + 1}/{navSorok.Length}";
                    // An invoice whose detail is not cached yet gets no proposal. It is remembered
                    // in reszletNelkuliek so that a receipt already linked to it can wait later
                    // instead of being relinked.
                    if (!cache.VanReszlet(sor.Kivonat))
                    {
                        reszletNelkuliek.Add(sor.Kivonat);
                    }
                    else
                    {
                        var nav = new NavAutomatikusSzamla(sor.Kivonat, cache.Reszlet(sor.Kivonat, false), false);
                        var navKulcs = NavBejovoTarolo.SzamlaKulcs(sor.Kivonat);
                        var kotott = kapcsolodoSzamlak.Contains(navKulcs);
                        // A row is bound if its NAV key appeared in the starting links.
                        var link = kotott
                            ? kezdoAllapot.Kapcsolatok.First(k => k.NavSzamlaKulcs == navKulcs) : null;
                        // For an already linked invoice, a candidate is kept only if it still has
                        // work left: a historical candidate, a second level, a second-level
                        // obstacle, or at least one automatic fee index for the existing link.
                        // Unlinked invoices keep every candidate.
                        javaslatok.AddRange(kereso.Jeloltek(nav, metaadatok, kezdoAllapot)
                            .Where(javaslat => !kotott ||
                                javaslat.TortenetiJelolt != null ||
                                javaslat.MasodikSzint != null ||
                                javaslat.Tetelek?.MasodikSzintAkadaly != null ||
                                AutomatikusDijSorszamok(javaslat, link!).Length != 0));
                    }
                    // Yielding at background priority lets the UI redraw and handle input between
                    // rows. Other code can run during the yield, which is why every iteration
                    // starts with the currency check.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
                // Only the proposals that NavAutomatikusParKereso.Egyertelmu returns are applied.
                // Their count is the "found" figure in the status.
                var egyertelmu = NavAutomatikusParKereso.Egyertelmu(javaslatok);
                var kodutkozesindex = KeszitKodUtkozesIndexet(kezdoAllapot, egyertelmu);
                long kapcsolatiReviziokent = kezdoAllapot.Revizio;
                megtalalt = egyertelmu.Count;
                JelenitTomegesAllapotot(megtalalt, feldolgozott, varakozok, arkulonbsegek, befejezett);
                foreach (var javaslat in egyertelmu)
                {
                    if (!AktualisTomegesFeldolgozas()) return;
                    // If the persisted revision differs from the in-memory links, something else
                    // has written to the store. The pass throws, and the dedicated catch reloads
                    // the links and restarts.
                    if (store.Betolt().Revizio != kapcsolatok.Revizio)
                        throw new NavKapcsolatiAllapotValtozottKivetel();
                    // kapcsolatiReviziokent is taken again at the end of every iteration. A
                    // mismatch here means the kapcsolatok field changed since then. In that case
                    // the code-conflict index is rebuilt from the current links, using the current
                    // proposal plus those whose receipt has no link yet.
                    if (kapcsolatiReviziokent != kapcsolatok.Revizio)
                    {
                        var frissKapcsolatok = kapcsolatok.Kapcsolatok.ToDictionary(
                            k => k.BevetelezesId);
                        kodutkozesindex = KeszitKodUtkozesIndexet(kapcsolatok,
                            egyertelmu.Where(j => ReferenceEquals(j, javaslat) ||
                                !frissKapcsolatok.ContainsKey(j.Bevetelezes.BevetelezesId)).ToArray());
                    }
                    // A proposal is counted as waiting unless a branch clears this flag
                    // explicitly. Every continue and return still goes through the inner finally,
                    // which records the waiting entry.
                    bool varakozik = true;
                    string? varakozasMiatt = null;
                    try
                    {
                        var bevetelezes = javaslat.Bevetelezes;
                        var nav = javaslat.Nav;
                        var navKulcs = NavBejovoTarolo.SzamlaKulcs(nav.Kivonat);
                        var link = kapcsolatok.Kapcsolatok.FirstOrDefault(k => k.NavSzamlaKulcs == navKulcs);
                        // An invoice from the skipped set, or one that was linked at the start but
                        // has no link now, is treated as handled and not as waiting.
                        if (KihagyottKapcsolat(link) || link == null && kapcsolodoSzamlak.Contains(navKulcs))
                            varakozik = false;
                        else
                        {
                            var navSor = OsszesSzamlasor.FirstOrDefault(n =>
                                NavBejovoTarolo.SzamlaKulcs(n.Kivonat) == navKulcs);
                            // If the row is gone, is a cost invoice, or its raw XML or serialized
                            // detail no longer matches what the proposal was built from, the whole
                            // pass returns. The inner finally still records this proposal as
                            // waiting, and the outer finally shows the restart text and
                            // reschedules.
                            if (navSor == null || navSor.Koltsegszamla || navSor.Kivonat.NyersXml != nav.Kivonat.NyersXml ||
                                !JsonSerializer.SerializeToUtf8Bytes(nav.Szamla).AsSpan().SequenceEqual(
                                    JsonSerializer.SerializeToUtf8Bytes(cache.Reszlet(nav.Kivonat, false))))
                                return;
                            bool szamlaszamEgyezik = string.Equals(
                                BevetelezesFejlecEllenorzesKezelo.TisztitSzamlaszam(bevetelezes.Szamlaszam),
                                BevetelezesFejlecEllenorzesKezelo.TisztitSzamlaszam(nav.Szamla.Bizonylatszam),
                                StringComparison.OrdinalIgnoreCase);
                            // A receipt can be linked at the start to another invoice whose detail
                            // is not downloaded yet. If it is now proposed for a new invoice with
                            // a different cleaned invoice number, it waits instead of being moved.
                            // The cleaned numbers are compared ignoring case.
                            if (!kapcsolodoSzamlak.Contains(navKulcs) && !szamlaszamEgyezik &&
                                reszletNelkuliek.Any(k =>
                                    kezdoKapcsolatok.TryGetValue(bevetelezes.BevetelezesId, out var elem) &&
                                    elem.NavSzamlaKulcs == NavBejovoTarolo.SzamlaKulcs(k)))
                                varakozasMiatt = "A partner további számlatételeinek letöltésére vár.";
                            else
                            {
                                // eredetilegVedett is also read further down: a protected receipt
                                // never gets automatic fees added.
                                bool eredetilegVedett = TomegesVedettBevetelezesek().Contains(bevetelezes.BevetelezesId);
                                if (BevetelezesiSzerkesztesNyitva?.Invoke(bevetelezes.BevetelezesId) == true ||
                                    eredetilegVedett && !TomegesPiszkozatMellettKothet(javaslat))
                                {
                                    tomegesVedettJeloltek.Add(bevetelezes.BevetelezesId);
                                    varakozasMiatt = "Szerkesztés vagy folytatható javítás tartozik a bevételezéshez.";
                                }
                                else
                                {
                                    // The receipt's metadata is read again from the database. A
                                    // different Modositva value or pairing key means the receipt
                                    // changed after the candidates were built, so it waits.
                                    var current = BevetelezesListaKezelo.KeszitMetaadatot(db, bevetelezes.BevetelezesId);
                                    if (current == null || current.Modositva != bevetelezes.Modositva || NavBevetelezesParositasTarolo.BevetelezesKulcs(current) != NavBevetelezesParositasTarolo.BevetelezesKulcs(bevetelezes))
                                        varakozasMiatt = "A bevételezés adatai közben megváltoztak.";
                                    else
                                    {
                                        var forrasok = BeszerzesiForrasAdoszamKezelo.Keres(
                                            db, nav.Szamla.BeszallitoAzonositoAdoszam);
                                        // The proposal is applied only when the supplier tax
                                        // number resolves to exactly one source and that source is
                                        // the proposal's ForrasId. Otherwise the pass ends.
                                        if (forrasok.Count != 1 || forrasok[0] != javaslat.ForrasId)
                                            return;
                                        // tomegesSajatMentes is true only while this block writes,
                                        // and the finally below always resets it.
                                        tomegesSajatMentes = true;
                                        try
                                        {
                                            // A historical candidate is recorded as a first-level
                                            // link. It counts as a change only if the revision
                                            // moved. It stays waiting if a second level exists or
                                            // if any unit price differs. For example, 3 matching
                                            // unit prices out of 4 lines keeps it waiting and adds
                                            // a price-difference line.
                                            if (javaslat.TortenetiJelolt is { } tortenetiJelolt)
                                            {
                                                var revizio = kapcsolatok.Revizio;
                                                kapcsolatok = store.RogzitTortenetiKapcsolatot(
                                                    kapcsolatok, current, nav.Kivonat, javaslat.ForrasId, javaslat.MasodikSzint);
                                                tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
                                                valtozott |= kapcsolatok.Revizio != revizio;
                                                varakozik = javaslat.MasodikSzint is null &&
                                                    tortenetiJelolt.EgyezoEgysegarak == nav.Szamla.Tetelek.Count;
                                                if (tortenetiJelolt.EgyezoEgysegarak < nav.Szamla.Tetelek.Count)
                                                    arkulonbsegek.Add(
                                                        $"{nav.Szamla.Bizonylatszam}: Árkülönbség · első szinten kapcsolva · " +
                                                        $"{bevetelezes.Bizonylatszam} · " +
                                                        $"egyező egységár {tortenetiJelolt.EgyezoEgysegarak}/{nav.Szamla.Tetelek.Count} · " +
                                                        $"nettó végösszeg NAV {Pennybe(tortenetiJelolt.NavNetto)} / " +
                                                        $"bevételezés {Pennybe(tortenetiJelolt.BevetelezesiNetto)}.");
                                                continue;
                                            }
                                            if (javaslat.Megosztott is { } megosztott)
                                            {
                                                // Every receipt in the shared group is checked
                                                // again. The first one that changed or is protected
                                                // stops the check, and the whole group waits.
                                                foreach (var elem in megosztott)
                                                {
                                                    var friss = BevetelezesListaKezelo.KeszitMetaadatot(db, elem.BevetelezesId);
                                                    if (friss == null || friss.Modositva != elem.Modositva ||
                                                        NavBevetelezesParositasTarolo.BevetelezesKulcs(friss) != NavBevetelezesParositasTarolo.BevetelezesKulcs(elem))
                                                    {
                                                        varakozasMiatt = "A bevételezés adatai közben megváltoztak.";
                                                        break;
                                                    }
                                                    if (BevetelezesiSzerkesztesNyitva?.Invoke(elem.BevetelezesId) == true ||
                                                        TomegesVedettBevetelezesek().Contains(elem.BevetelezesId))
                                                    {
                                                        tomegesVedettJeloltek.Add(elem.BevetelezesId);
                                                        varakozasMiatt = "Szerkesztés vagy folytatható javítás tartozik a bevételezéshez.";
                                                        break;
                                                    }
                                                }
                                                if (varakozasMiatt != null) continue;
                                                kapcsolatok = store.KotMegosztottan(kapcsolatok, megosztott, nav.Kivonat);
                                                valtozott = true;
                                            }
                                            else if (link == null)
                                            {
                                                // The callback that records the automatic supplier
                                                // is passed only when the receipt has no supplier
                                                // yet.
                                                kapcsolatok = store.Kot(kapcsolatok, current, nav.Kivonat,
                                                    current.BeszallitoId == null
                                                        ? () => RogzitAutomatikusBeszallitot(db, current, javaslat.ForrasId)
                                                        : null,
                                                    null);
                                                valtozott = true;
                                                // Single throws unless exactly one link now joins
                                                // this invoice and this receipt. The link found here
                                                // feeds the fee and second-level steps below.
                                                link = kapcsolatok.Kapcsolatok.Single(k =>
                                                    k.NavSzamlaKulcs == navKulcs && k.BevetelezesId == current.BevetelezesId);
                                                FrissitParositasOsszesitest(null);
                                            }
                                            else if (current.BeszallitoId == null && javaslat.MasodikSzint == null)
                                            {
                                                store.EllenorzottMuvelet(kapcsolatok,
                                                    () => RogzitAutomatikusBeszallitot(db, current, javaslat.ForrasId));
                                                valtozott = true;
                                            }
                                            // When fees are added, the pair is treated as done for
                                            // this pass. frissKapcsolatiVersenyMiatt makes the
                                            // final finally bump the input version, so the next
                                            // pass rebuilds from fresh data.
                                            if (link != null && !eredetilegVedett &&
                                                PotolAutomatikusDijakat(db, store, javaslat, link))
                                            {
                                                frissKapcsolatiVersenyMiatt = true;
                                                valtozott = true;
                                                tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
                                                varakozik = false;
                                                continue;
                                            }
                                            // A second level is recorded automatically only for a
                                            // link without saved code matches and only when
                                            // product identity is complete. If the recording
                                            // returns a reason, or throws an
                                            // InvalidOperationException other than the
                                            // revision-change exception, that text becomes the
                                            // waiting reason.
                                            if (link != null && !NavMentettKodEgyezes.Mentett(link) &&
                                                javaslat.MasodikSzint is { } masodikSzint)
                                            {
                                                if (javaslat.Tetelek?.TeljesTermekAzonossag == true)
                                                {
                                                    try
                                                    {
                                                        varakozasMiatt = RogzitAutomatikusMasodikSzintet(store, link, masodikSzint, kodutkozesindex);
                                                        if (varakozasMiatt != null) continue;
                                                        valtozott = true;
                                                    }
                                                    catch (InvalidOperationException ex) when (ex is not NavKapcsolatiAllapotValtozottKivetel)
                                                    {
                                                        varakozasMiatt = ex.Message;
                                                        continue;
                                                    }
                                                    // Link marks are refreshed right away only when the
                                                    // affected invoice or receipt is selected in one of
                                                    // the lists.
                                                    if (ReferenceEquals(szamlaLista.SelectedItem, navSor) ||
                                                        bevetelezesLista.SelectedItem is NavBevetelezesListaSor kijelolt &&
                                                        kijelolt.BevetelezesId == current.BevetelezesId)
                                                        FrissitKapcsolatiJeloleseket();
                                                }
                                            }
                                            // A second-level obstacle on an existing link keeps
                                            // the pair waiting, and the obstacle text is shown as
                                            // the reason.
                                            if (link != null && javaslat.MasodikSzint == null &&
                                                javaslat.Tetelek?.MasodikSzintAkadaly is { } szintAkadaly)
                                            {
                                                varakozasMiatt = szintAkadaly;
                                                continue;
                                            }
                                            tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
                                            varakozik = false;
                                        }
                                        finally
                                        {
                                            tomegesSajatMentes = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs for every proposal, including ones that were skipped or ended the
                        // pass. The waiting map is keyed by NAV invoice key, so a later entry for
                        // the same invoice replaces the earlier one. The default reason is used
                        // when no branch gave one.
                        feldolgozott++;
                        if (varakozik)
                            varakozok[NavBejovoTarolo.SzamlaKulcs(javaslat.Nav.Kivonat)] =
                                $"{javaslat.Nav.Szamla.Bizonylatszam}: {varakozasMiatt ?? "Az első szintű párosítás további ellenőrzést igényel."}";
                        JelenitTomegesAllapotot(megtalalt, feldolgozott, varakozok, arkulonbsegek, befejezett);
                        FrissitParositasOsszesitest(null);
                        // The revision read here is what the next iteration compares against to
                        // detect link changes made between iterations.
                        kapcsolatiReviziokent = kapcsolatok.Revizio;
                        await Dispatcher.Yield(DispatcherPriority.Background);
                    }
                }

                // Only a pass that runs to the end records its input version as examined and shows
                // the completed status.
                tomegesUtolsokentVizsgalt = verzio;
                befejezett = true;
                JelenitTomegesAllapotot(megtalalt, feldolgozott, varakozok, arkulonbsegek, befejezett);

                // KihagyottKapcsolat works against the starting skip set, not against the links as
                // they change.
                bool KihagyottKapcsolat(NavBevetelezesKapcsolat? link) =>
                    link != null && kihagyottSzamlak.Contains(link.NavSzamlaKulcs);
            }
            catch (NavKapcsolatiAllapotValtozottKivetel)
            {
                // The links are reloaded and a rebuild is forced only if the view still uses the
                // same database, source and cache and is not closed. Otherwise there is nothing
                // left to restart against.
                if (!bezarva && ReferenceEquals(adatbazis, db) && ReferenceEquals(db, forras()) &&
                    ReferenceEquals(tarolo, cache))
                {
                    kapcsolatok = store.Betolt();
                    tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
                    // A bemenet más, mint amin a menetet indították - a soron következő
                    // ciklus a friss kapcsolatokkal újraépít mindent.
                    tomegesBemenetVerzio++;
                    tomegesUtolsokentVizsgalt = -1;
                    valtozott = true;
                    automatikusParositasAllapot.Text = "A kapcsolatok frissültek; a párosítás újraindul.";
                    automatikusParositasAllapot.ToolTip = null;
                }
            }
            catch (Exception ex)
            {
                // Any other failure stops the timer and marks this version as examined. The final
                // finally then reschedules only if the input version changed meanwhile.
                frissitesHibaval = true;
                Trace.TraceWarning("Az automatikus NAV-egyeztetés sikertelen: {0}", ex);
                tomegesEgyeztetesIdozito?.Stop();
                tomegesVedettJeloltek.Clear();
                automatikusParositasAllapot.Text = "Az automatikus egyeztetés megállt: " + ex.Message;
                automatikusParositasAllapot.Visibility = Visibility.Visible;
                allapotSzoveg.Text = automatikusParositasAllapot.Text;
                tomegesUtolsokentVizsgalt = verzio;
            }
            finally
            {
                // This branch covers an interrupted pass, meaning neither an error nor a completed
                // run nor a wait for saving. The label is hidden if the view closed or was
                // switched, and otherwise shows the restart notice.
                if (!frissitesHibaval && !befejezett && !tomegesMentesreVar)
                {
                    if (bezarva || !ReferenceEquals(adatbazis, db) || !ReferenceEquals(tarolo, cache))
                        automatikusParositasAllapot.Visibility = Visibility.Collapsed;
                    else
                    {
                        automatikusParositasAllapot.Text = "Az adatok frissültek; a párosítás újraindul.";
                        automatikusParositasAllapot.ToolTip = null;
                    }
                }
                try
                {
                    // After changes, the view is refreshed only if it still shows the same
                    // database and source and is not in worksheet mode. Otherwise the writes stay
                    // in the store without a view refresh.
                    if (valtozott && !BevetelezesiMunkalapMod && ReferenceEquals(adatbazis, db) &&
                        ReferenceEquals(db, forras()) && !bezarva)
                    {
                        tomegesSajatMentes = true;
                        try
                        {
                            EllenorizAdatbazisCseret(true);
                            FrissitKapcsolatiJeloleseket();
                            mentestKovetoFrissites?.Invoke();
                        }
                        finally
                        {
                            // The recorded revision becomes -1 when there are no links.
                            tomegesKapcsolatiRevizio = kapcsolatok?.Revizio ?? -1;
                            tomegesSajatMentes = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The writes already happened at this point, so a failed refresh is only
                    // reported. It does not undo anything.
                    Trace.TraceWarning("Az automatikus NAV-egyeztetés utáni nézetfrissítés sikertelen: {0}", ex);
                    automatikusParositasAllapot.Text =
                        "Az egyeztetés mentve, de a nézet frissítése nem sikerült. " + ex.Message;
                    automatikusParositasAllapot.Visibility = Visibility.Visible;
                }
                finally
                {
                    // tomegesEgyeztetesFut is cleared before the rescheduling below so that the
                    // next pass's guard does not reject it.
                    if (frissKapcsolatiVersenyMiatt) tomegesBemenetVerzio++;
                    tomegesEgyeztetesFut = false;
                    if (!bezarva && ReferenceEquals(adatbazis, db) && ReferenceEquals(db, forras()))
                        FrissitTetelEgyezeseket();
                    // A pass without an error always reschedules. After an error, another pass is
                    // scheduled only if the input version changed during the pass.
                    if (!frissitesHibaval || verzio != tomegesBemenetVerzio) UtemezTomegesEgyeztetest();
                }
            }

            // The pass counts as current only if the input version is unchanged, the view is not
            // closed, and the database, source, cache and store are the same instances it started
            // with.
            bool AktualisTomegesFeldolgozas() =>
                verzio == tomegesBemenetVerzio && ReferenceEquals(db, adatbazis) &&
                ReferenceEquals(db, forras()) && ReferenceEquals(cache, tarolo) &&
                ReferenceEquals(store, parositasTarolo) && !bezarva;
        }
    }
}
