/*
 * Filters the NAV incoming-invoice and receipt lists by cost or goods category, by partner and by
 * pairing level, and keeps these choices in the saved view settings. Radio buttons, category
 * buttons and the partner combo box all end in AlkalmazForrasSzurot, which reapplies both list
 * filters and restores the selections. The shared forrasSzuroFrissites flag is raised around
 * programmatic control changes so the change handlers ignore them. The second half keeps
 * correction drafts for each receipt/invoice pair: edits are queued in mentendoNavPiszkozatok,
 * flushed through navPiszkozatMentes, and looked up by a hashed per-pair key with a fallback to a
 * single legacy row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using static System.Data.DataRowExtensions;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet
    {
        /// <summary>
        /// Filter predicate for bevetelezesLista. In worksheet mode only the worksheet's own
        /// receipt passes and every other filter is ignored. Otherwise a row must be closed or
        /// linked at the first level, match the partner filter, not be linked to a cost when a
        /// pairing filter is active, and then pass ParositasEgyezik.
        /// </summary>
        private bool BevetelezesEgyezik(object elem)
        {
            if (elem is not NavBevetelezesListaSor sor)
                return false;

            if (BevetelezesiMunkalapMod)
                return sor.BevetelezesId == munkalapBevetelezesId;

            if (!sor.Bizonylat.Lezart && !sor.ElsoSzintenKapcsolt)
                return false;

            // A partner entry with no resolved supplier Id hides every row, because a null Id
            // never equals BeszallitoId.
            if (VanPartnerSzuro
                && (aktivForrasSzuro.Id == null || sor.Bizonylat.BeszallitoId != aktivForrasSzuro.Id))
                return false;

            if (aktivParositasSzuro != NavParositasSzuro.Mind
                && koltseghezKapcsoltBevetelezesek.Contains(sor.BevetelezesId))
                return false;

            return ParositasEgyezik(sor.ElsoSzintenKapcsolt, sor.MasodikSzintenKapcsolt);
        }

        /// <summary>
        /// Cost view ignores the pairing filter. Kotetlen keeps rows without a first-level link,
        /// ElsoSzint keeps first-level rows without a second level, and MasodikSzint keeps any
        /// second-level row whatever its first level.
        /// </summary>
        private bool ParositasEgyezik(bool elso, bool masodik)
        {
            if (KoltsegSzuro)
                return true;

            return aktivParositasSzuro switch
            {
                NavParositasSzuro.Kotetlen => !elso,
                NavParositasSzuro.ElsoSzint => elso && !masodik,
                NavParositasSzuro.MasodikSzint => masodik,
                _ => true
            };
        }

        private void BetoltParositasSzurot()
        {
            ListaNezetBeallitasok beallitasok = ListaNezetBeallitasTarolo.BetoltFajlbol(listaNezetBeallitasFajlUt);
            // Older settings have only the boolean flag: true maps to Kotetlen and false to Mind.
            aktivParositasSzuro = beallitasok.NavBejovoParositasSzuro
                ?? (beallitasok.NavBejovoCsakParositatlan ? NavParositasSzuro.Kotetlen : NavParositasSzuro.Mind);

            // Stops ParositasSzuro_Changed from reacting when a button is checked here.
            forrasSzuroFrissites = true;
            try
            {
                RadioButton gomb = aktivParositasSzuro switch
                {
                    NavParositasSzuro.Kotetlen => kotetlenParositasSzuro,
                    NavParositasSzuro.ElsoSzint => elsoSzintuParositasSzuro,
                    NavParositasSzuro.MasodikSzint => masodikSzintuParositasSzuro,
                    _ => mindenParositasSzuro
                };
                // An undefined stored value already selects the Mind button through the switch
                // default; this resets the field so it agrees with that button.
                if (!Enum.IsDefined(aktivParositasSzuro))
                    aktivParositasSzuro = NavParositasSzuro.Mind;
                gomb.IsChecked = true;
            }
            finally
            {
                forrasSzuroFrissites = false;
            }
        }

        private void ParositasSzuro_Changed(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be the enum name as text. Reselecting the current value does
            // nothing.
            if (forrasSzuroFrissites
                || sender is not RadioButton gomb
                || gomb.Tag is not string nev
                || !Enum.TryParse(nev, out NavParositasSzuro tipus)
                || aktivParositasSzuro == tipus)
                return;

            kovetettKeziKapcsolat = null;
            aktivParositasSzuro = tipus;
            AlkalmazForrasSzurot(aktivForrasSzuro, true);
            // Saves the legacy boolean next to the new value so both fields stay consistent.
            MentNavNezetBeallitast(b =>
            {
                b.NavBejovoParositasSzuro = tipus;
                b.NavBejovoCsakParositatlan = tipus == NavParositasSzuro.Kotetlen;
            });
        }

        /// <summary>
        /// Only one category button carries the highlight style and adorner. The old adorner is
        /// removed before a new one is attached, so they do not stack.
        /// </summary>
        private void FrissitKategoriaGombokat()
        {
            Button aktiv = KoltsegSzuro ? koltsegSzuroGomb : aruSzuroGomb;
            (KoltsegSzuro ? aruSzuroGomb : koltsegSzuroGomb).ClearValue(FrameworkElement.StyleProperty);
            kategoriaFenyudvar?.Eltavolit();
            aktiv.SetResourceReference(FrameworkElement.StyleProperty, "UiNavKategoriaGombSzinStilus");
            kategoriaFenyudvar = new NavKategoriaFenyudvarAdorner(aktiv);
        }

        private void KategoriaSzuro_Click(object sender, RoutedEventArgs e)
        {
            ValasztKategoriat(sender == koltsegSzuroGomb, true);
        }

        internal void AlapKategoria()
        {
            // Resets to goods view without writing the setting.
            ValasztKategoriat(false, false);
        }

        private void ValasztKategoriat(bool koltseg, bool ment = true)
        {
            bool valtozott = KoltsegSzuro != koltseg;
            // Returns early when staying in cost view, or when staying in goods view with Mind
            // both set and checked. Goods view with any other pairing falls through so it can be
            // reset to Mind.
            if (!valtozott
                && (koltseg || aktivParositasSzuro == NavParositasSzuro.Mind && mindenParositasSzuro.IsChecked == true))
                return;

            kovetettKeziKapcsolat = null;
            // Goods view always starts with the Mind pairing filter. The button is checked
            // silently so the handler does not save or refilter a second time.
            if (!koltseg)
            {
                aktivParositasSzuro = NavParositasSzuro.Mind;
                forrasSzuroFrissites = true;
                try
                {
                    mindenParositasSzuro.IsChecked = true;
                }
                finally
                {
                    forrasSzuroFrissites = false;
                }
            }

            KoltsegSzuro = koltseg;
            if (valtozott)
                BetoltNezetKijelolest();
            FrissitKategoriaGombokat();
            if (valtozott)
                FrissitKategoriaElrendezest();

            // Cost view has no receipt details, so the pending receipt id, the date scroller,
            // running work and the detail panel are cleared.
            if (koltseg)
            {
                varoBevetelezesId = null;
                datumGorgeto?.Leallit();
                Megszakit();
                UritReszleteket();
            }

            FrissitForrasSzurot(true);
            if (!koltseg)
                FrissitBevetelezesTeteleket();
            if (valtozott)
                VisszaallitMentettBizonylatokat();

            if (ment)
            {
                MentNavNezetBeallitast(b =>
                {
                    b.NavBejovoKoltsegNezet = koltseg;
                    if (!koltseg)
                    {
                        b.NavBejovoParositasSzuro = NavParositasSzuro.Mind;
                        b.NavBejovoCsakParositatlan = false;
                    }
                });
            }
        }

        private void FrissitForrasSzurot(bool ujraszur = false)
        {
            // Maps suppliers by the key BeszerzesiForrasAdoszamKezelo.Torzsszam returns for their
            // tax number. Only 8-character keys held by exactly one supplier are kept. If two
            // suppliers share a key, neither is used, and entries for that key fall back to the
            // invoice's partner name.
            Dictionary<string, BeszallitoAdat> forrasok = beszallitoValaszto.Items
                .OfType<BeszallitoAdat>()
                .GroupBy(r => BeszerzesiForrasAdoszamKezelo.Torzsszam(r.Adoszam))
                .Where(g => g.Key.Length == 8 && g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First());

            // One entry per partner key among invoices in the current category. Labels come from
            // the supplier name, then the invoice partner name, then the key itself if it has 8
            // characters, else "Ismeretlen partner". The list is sorted by label ignoring case
            // under the current culture, then by key, with MindenForras first.
            ForrasSzuroElem[] elemek = OsszesSzamlasor
                .Where(KategoriaEgyezik)
                .GroupBy(sor => NavPartnerKulcs(sor))
                .Select(g =>
                {
                    forrasok.TryGetValue(g.Key, out BeszallitoAdat beszallito);
                    string felirat = beszallito?.MegjelenitettNev ?? g.First().PartnerMegjelenitettNev;
                    if (string.IsNullOrWhiteSpace(felirat))
                        felirat = g.Key.Length == 8 ? g.Key : "Ismeretlen partner";
                    return new ForrasSzuroElem(beszallito?.Id, g.Key, felirat, beszallito?.Nev ?? g.First().PartnerNev);
                })
                .OrderBy(r => r.KeresesiFelirat, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(r => r.Kulcs)
                .Prepend(MindenForras)
                .ToArray();

            // With a view scope active, the key comes from the saved selection, using an empty
            // string when none is stored. Otherwise the current filter is kept. A key that is no
            // longer listed falls back to MindenForras.
            string kulcs = nezetHatokor != null ? mentettKijeloles.PartnerKulcs ?? "" : aktivForrasSzuro.Kulcs;
            ForrasSzuroElem kivalasztott = elemek.FirstOrDefault(r => r.Kulcs == kulcs) ?? MindenForras;

            // The items are replaced only when their contents differ, so an unchanged list keeps
            // the combo box state. The flag keeps ForrasSzuro_Changed from firing on the way.
            bool ujLista = forrasSzuroValaszto.ItemsSource is not ForrasSzuroElem[] regi || !regi.SequenceEqual(elemek);
            if (ujLista || !Equals(forrasSzuroValaszto.SelectedItem, kivalasztott))
            {
                forrasSzuroFrissites = true;
                try
                {
                    if (ujLista)
                        forrasSzuroValaszto.ItemsSource = elemek;
                    forrasSzuroValaszto.SelectedValue = kivalasztott.Kulcs;
                }
                finally
                {
                    forrasSzuroFrissites = false;
                }
            }

            AlkalmazForrasSzurot(kivalasztott, ujraszur);
        }

        private void ForrasSzuro_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Handles user choices only. The new partner key is recorded in the followed
            // selection, the filter is applied, and the combined selection is saved.
            if (forrasSzuroFrissites || forrasSzuroValaszto.SelectedItem is not ForrasSzuroElem elem)
                return;

            KovetNezetKijelolest(mentettKijeloles with { PartnerKulcs = elem.Kulcs });
            AlkalmazForrasSzurot(elem, false);
            MentNezetKijelolest(BevetelezesKijeloles(SzamlaKijeloles(mentettKijeloles)));
        }

        private void ForrasSzuroTorles_Click(object sender, RoutedEventArgs e)
        {
            forrasSzuroValaszto.IsDropDownOpen = false;
            // The flag is not raised here, so ForrasSzuro_Changed runs and clears the filter as a
            // normal user change would.
            forrasSzuroValaszto.SelectedValue = MindenForras.Kulcs;
            forrasSzuroValaszto.Focus();
        }

        private void AlkalmazForrasSzurot(ForrasSzuroElem kivalasztott, bool ujraszur = false)
        {
            // Skips work when the same entry is chosen again, unless a refilter is forced.
            if (aktivForrasSzuro == kivalasztott && !ujraszur)
                return;

            aktivForrasSzuro = kivalasztott;
            forrasSzuroTorlo.IsEnabled = VanPartnerSzuro;

            // If no partner filter is active but the combo box still shows a partner, it is
            // silently reset to the all-sources entry.
            if (!VanPartnerSzuro
                && forrasSzuroValaszto.SelectedItem is ForrasSzuroElem valasztott
                && !string.IsNullOrEmpty(valasztott.Kulcs))
            {
                forrasSzuroFrissites = true;
                try
                {
                    forrasSzuroValaszto.SelectedValue = MindenForras.Kulcs;
                }
                finally
                {
                    forrasSzuroFrissites = false;
                }
            }

            // Filter delegates are reassigned so both views re-evaluate. The previous invoice
            // stays selected if still visible, otherwise the first visible invoice is chosen. A
            // hidden receipt selection is cleared. Both flags silence the selection handlers
            // meanwhile.
            object elozoSzamla = szamlaLista.SelectedItem;
            object elozoBevetelezes = bevetelezesLista.SelectedItem;
            frissites = true;
            bevetelezesFrissites = true;
            try
            {
                szamlaLista.Items.Filter = SzamlaEgyezik;
                bevetelezesLista.Items.Filter = BevetelezesEgyezik;
                szamlaLista.SelectedItem = elozoSzamla != null && szamlaLista.Items.Contains(elozoSzamla)
                    ? elozoSzamla
                    : szamlaLista.Items.OfType<NavBejovoSzamlaListaSor>().FirstOrDefault();
                bevetelezesLista.SelectedItem = elozoBevetelezes != null && bevetelezesLista.Items.Contains(elozoBevetelezes)
                    ? elozoBevetelezes
                    : null;
            }
            finally
            {
                frissites = false;
                bevetelezesFrissites = false;
            }

            // Details reload only when a selection really changed, because the handlers were
            // silenced above.
            if (elozoBevetelezes != bevetelezesLista.SelectedItem)
            {
                varoBevetelezesId = null;
                FrissitBevetelezesTeteleket();
            }

            if (elozoSzamla != szamlaLista.SelectedItem)
            {
                Megszakit();
                Szamla_Changed(this, null);
            }

            FrissitParositasGombokat();
            FrissitParositasOsszesitest(null);
        }

        /// <summary>
        /// Callback that persists the dataset after NAV correction drafts are written.
        /// </summary>
        internal Action<DataSet> JavitasiPiszkozatMentese { get; set; }

        internal Action<DataSet> CikkszamosPiszkozatMentese { get; set; }

        /// <summary>
        /// Legacy key, set only when a store exists and the dataset has the munkalap_piszkozatok
        /// table. It is also the prefix of every per-pair key, so per-pair keys are null whenever
        /// it is.
        /// </summary>
        private string RegiJavitasiPiszkozatKulcs =>
            tarolo != null && adatbazis?.Tables.Contains("munkalap_piszkozatok") == true
                ? "NavBevetelezesJavitas:" + tarolo.Azonossag
                : null;

        /// <summary>
        /// Null unless both a receipt row and an invoice are selected.
        /// </summary>
        private JavitasiPar? KijeloltJavitasiPar
        {
            get
            {
                if (bevetelezesLista?.SelectedItem is not NavBevetelezesListaSor sor
                    || szamlaLista?.SelectedValue is not NavSzamlaKivonat kivonat)
                    return null;

                return new JavitasiPar(sor.BevetelezesId, NavBejovoTarolo.SzamlaKulcs(kivonat));
            }
        }

        private static JavitasiPar JavitasiParja(TermekJavitas javitas)
        {
            // Throws if the correction has no BevetelezesId.
            return new JavitasiPar(javitas.Adatok.BevetelezesId.Value, javitas.NavKulcs);
        }

        private string JavitasiPiszkozatKulcsa(JavitasiPar par)
        {
            string alap = RegiJavitasiPiszkozatKulcs;
            if (alap == null)
                return null;
            return JavitasiPiszkozatKulcsa(alap, par.BevetelezesId, par.NavKulcs);
        }

        internal static string JavitasiPiszkozatKulcsa(string alap, int id, string navKulcs)
        {
            // Format is prefix:id:hash, with the id in invariant culture and the NAV key hashed as
            // uppercase SHA-256 hex of its UTF-8 bytes. For id 42 the key ends in ":42:" followed
            // by 64 hex characters.
            return alap + ":" + id.ToString(CultureInfo.InvariantCulture) + ":"
                + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(navKulcs)));
        }

        private DataRow JavitasiPiszkozatSor =>
            KijeloltJavitasiPar is JavitasiPar par ? KeresJavitasiPiszkozatot(par) : null;

        /// <summary>
        /// True when the selected pair has either an unsaved queued correction or a stored row.
        /// </summary>
        private bool KijeloltParhozVanPiszkozat =>
            KijeloltJavitasiPar is JavitasiPar par
            && (mentendoNavPiszkozatok.ContainsKey(par) || KeresJavitasiPiszkozatot(par) != null);

        /// <summary>
        /// A queued unsaved correction always blocks. A stored row blocks unless it is the row
        /// recorded as outdated and its allapot_json has not changed since then.
        /// </summary>
        private bool KijeloltParPiszkozataAkadalyozzaAzEgyeztetest
        {
            get
            {
                if (KijeloltJavitasiPar is not JavitasiPar par)
                    return false;
                if (mentendoNavPiszkozatok.ContainsKey(par))
                    return true;

                DataRow sor = KeresJavitasiPiszkozatot(par);
                if (sor == null)
                    return false;

                if (elavultNavPiszkozat is { } elavult && ReferenceEquals(sor, elavult.Item1))
                    return sor.Field<string>("allapot_json") != elavult.Item2;

                return true;
            }
        }

        /// <summary>
        /// Looks up the per-pair row first. Otherwise the single legacy row is used, but only if
        /// its saved ForrasId and invoice key match this pair. Legacy rows that cannot be read
        /// count as absent.
        /// </summary>
        private DataRow KeresJavitasiPiszkozatot(JavitasiPar par)
        {
            string kulcs = JavitasiPiszkozatKulcsa(par);
            if (kulcs == null)
                return null;

            DataRow sor = MunkalapPiszkozatSorKezelo.Keres(adatbazis, kulcs);
            if (sor != null)
                return sor;

            DataRow regi = MunkalapPiszkozatSorKezelo.Keres(adatbazis, RegiJavitasiPiszkozatKulcs);
            if (regi == null)
                return null;

            try
            {
                MunkalapPiszkozatSzerializalo.Allapot allapot = OlvasJavitasiPiszkozatot(regi);
                return allapot.ForrasId == par.BevetelezesId && allapot.NavJavitas.SzamlaKulcs == par.NavKulcs
                    ? regi
                    : null;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the draft from the kulcs, tipus and allapot_json columns. Any other draft type
        /// raises InvalidDataException, which KeresJavitasiPiszkozatot catches.
        /// </summary>
        internal static MunkalapPiszkozatSzerializalo.Allapot OlvasJavitasiPiszkozatot(DataRow sor)
        {
            MunkalapPiszkozatSzerializalo.Allapot allapot = MunkalapPiszkozatSzerializalo.Olvas(
                new MunkalapPiszkozat(
                    sor.Field<string>("kulcs"),
                    sor.Field<string>("tipus"),
                    sor.Field<string>("allapot_json")));
            if (allapot.Tipus != "NavBevetelezesJavitas")
                throw new InvalidDataException("Ismeretlen NAV-javítási piszkozat.");
            return allapot;
        }

        /// <summary>
        /// Returns false if the open correction belongs to the active pair. Otherwise clears the
        /// draft and reports whether a correction had been open.
        /// </summary>
        private bool ValasztJavitasiPar()
        {
            if (JavitasAktivParhozTartozik())
                return false;

            bool volt = termekJavitas != null;
            UritJavitasiPiszkozatot();
            return volt;
        }

        private static string SzamlaUjjlenyomat(NavBejovoSzamla szamla)
        {
            return SzamlaUjjlenyomatOlvasoval(szamla, 0);
        }

        /// <summary>
        /// Hashes the JSON of a record copy with OlvasoVerzio replaced, so the passed invoice is
        /// not modified and the hash varies only with that version.
        /// </summary>
        private static string SzamlaUjjlenyomatOlvasoval(NavBejovoSzamla szamla, int olvasoVerzio)
        {
            return Convert.ToHexString(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(szamla with { OlvasoVerzio = olvasoVerzio })));
        }

        /// <summary>
        /// Tries version 0 first, then 1 to 4, so a fingerprint saved under any of these reader
        /// versions still matches. That is at most five hashes.
        /// </summary>
        internal static bool SzamlaUjjlenyomatEgyezik(string mentett, NavBejovoSzamla szamla)
        {
            if (mentett == SzamlaUjjlenyomat(szamla))
                return true;

            for (int verzio = 1; verzio <= 4; verzio++)
            {
                if (mentett == SzamlaUjjlenyomatOlvasoval(szamla, verzio))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Product ids referenced by replacement rows in queued corrections, without duplicates.
        /// Any dataset other than this view's gets an empty list.
        /// </summary>
        internal IEnumerable<int> JavitasiPiszkozatTermekei(DataSet db)
        {
            if (db != adatbazis)
                return Array.Empty<int>();

            return mentendoNavPiszkozatok.Values
                .SelectMany(j => j.Potlasok.Values)
                .Select(r => r.Field<int>("termek_id"))
                .Distinct();
        }

        /// <summary>
        /// Queues the current correction under its pair, replacing any earlier queued copy, then
        /// tries to flush it at once.
        /// </summary>
        private void ValtozottJavitasiPiszkozat(bool uzletiAutomentes = true)
        {
            mentendoNavPiszkozatok[JavitasiParja(termekJavitas)] = termekJavitas;
            MentFuggoJavitasiPiszkozatot();
            if (uzletiAutomentes)
                UtemezAutomatikusJavitasMentest(false);
        }

        /// <summary>
        /// Returns null on success or when skipped, and an error message on failure, which is also
        /// kept in navPiszkozatMentesiHiba. It is skipped when nothing is queued, a correction save
        /// is running, no callback is set, or the dataset is no longer the current source.
        /// </summary>
        internal string MentFuggoJavitasiPiszkozatot()
        {
            if (mentendoNavPiszkozatok.Count == 0
                || termekJavitasMenteseFut
                || JavitasiPiszkozatMentese == null
                || adatbazis != forras())
                return null;

            // Corrections without a PiszkozatKulcs are not saved and stay queued.
            KeyValuePair<JavitasiPar, TermekJavitas>[] mentendok = mentendoNavPiszkozatok
                .Where(p => p.Value.Adatok.PiszkozatKulcs != null)
                .ToArray();
            if (mentendok.Length == 0)
                return null;

            try
            {
                MunkalapPiszkozat[] piszkozatok = mentendok.Select(p => CsomagolJavitast(p.Value)).ToArray();
                MunkalapAutomatikusMentesEredmeny eredmeny = navPiszkozatMentes.Ment(
                    adatbazis, piszkozatok, () => JavitasiPiszkozatMentese(adatbazis));
                // Turning a failed result into an exception sends every failure through the same
                // catch. Nothing has been removed yet, so all entries stay queued for the next
                // attempt.
                if (!eredmeny.Sikeres)
                    throw new InvalidOperationException(eredmeny.Hiba);

                // Only the saved snapshot's pairs are removed. Corrections queued for other pairs
                // stay in the queue.
                foreach (KeyValuePair<JavitasiPar, TermekJavitas> par in mentendok)
                    mentendoNavPiszkozatok.Remove(par.Key);

                navPiszkozatMentesiHiba = null;
                return null;
            }
            catch (Exception ex)
            {
                return navPiszkozatMentesiHiba = "A NAV-javítás piszkozatának mentése sikertelen: " + ex.Message;
            }
        }
    }
}
