/*
 * Checks, previews and saves the second-level link, which pairs NAV invoice item rows with receipt
 * item rows for one first-level link. MasodikSzintEllenorzott decides whether the saved state
 * still matches the current rows, and FrissitMasodikSzintGombot uses that to set the button and
 * the row colouring. Saving works in two phases. A plan is built from the current rows and
 * optionally confirmed in a modal dialog. Then the state is read again and compared with the start
 * before RogzitMasodikSzintet writes. Any change in between throws, and the click handler reloads
 * the pairing and reports the error.
 */
using LELTAR_WPF.Licenc;

using LELTAR.NAV;

using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    partial class NavBejovoSzamlakNezet
    {
        /// <summary>
        /// Returns true only when the saved second level still fits the current rows: same source,
        /// same skipped indices, same code pairs and same snapshot key.
        /// </summary>
        private bool MasodikSzintEllenorzott(NavBevetelezesKapcsolat link,
            NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
        {
            if (!NavMentettKodEgyezes.Mentett(link)) return false;
            int forras = link.MasodikSzint.ForrasId;
            // Without a current source, the comparison uses the historical source only if it
            // equals AzonositottForras(); otherwise it compares against null, which is never equal
            // to an int, so the result is false.
            if (forras != (bevetelezesTetelForras ??
                    (link.TortenetiForrasId == AzonositottForras()
                        ? link.TortenetiForrasId : null)))
                return false;
            // The receipt rows take part only for historical HUF invoices; a null result counts as
            // not matching.
            int[]? kulcsnelkuli = NavMasodikSzintKezelo.KihagyottIndexek(bal,
                link.KihagyottTetelek,
                NavMasodikSzintKezelo.TortenetiHuf(szamla) ? jobb : null);
            return kulcsnelkuli != null &&
                   link.MasodikSzint.KihagyottIndexek.AsSpan().SequenceEqual(kulcsnelkuli) &&
                   NavMentettKodEgyezes.Egyezik(link.MasodikSzint, tetelParok) &&
                   NavMasodikSzintKezelo.MentettKulcsEgyezik(
                       link.MasodikSzint.PillanatKulcs, bal, jobb);
        }

        private void FrissitMasodikSzintGombot(
            NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
        {
            if (masodikSzintGomb is null)
                return;
            // A NAV takeover error that was shown for another takeover is cleared.
            if (navAdatatvetelHiba is { Visibility: Visibility.Visible } &&
                AktivNavAtvetel() != ellenorzottNavAtvetel)
                MutatNavAdatatveteliHibat(null);

            var kapcsolat = AktivElsoSzint();
            string? akadaly = MasodikSzintAkadaly(bal, jobb, true);
            masodikSzintEllenorzesEgyezik = akadaly is null;
            bool folyamatbanLevoSor = jobb.Any(sor => sor.NavMentetlen);
            // An unsaved receipt row takes priority over the other obstacles in the tooltip and
            // the button state.
            string? tetelAkadaly = folyamatbanLevoSor
                ? "Előbb mentsd a bevételezés javítását."
                : akadaly;
            bool szamlatHasonlit = akadaly is null &&
                                    MasodikSzintEllenorzott(kapcsolat,
                                        bal, jobb);
            SetValue(MasodikSzintEgyezikPropertyKey,
                szamlatHasonlit);
            bool nincsKapcsolat = !BevetelezesiMunkalapMod &&
                                  kapcsolat is null;
            // In the overview without an active link, invoice rows are coloured when the selected
            // invoice is marked second-level linked and the loaded szamla matches it by number and
            // tax number.
            bool nincsEgyTetelPar = nincsKapcsolat &&
                                     bal.Length > 0 &&
                                     szamlaLista.SelectedItem
                                         is NavBejovoSzamlaListaSor
                                             kivalasztottSzamla &&
                                     kivalasztottSzamla.MasodikSzintenKapcsolt &&
                                     szamla is not null &&
                                     szamla.Bizonylatszam ==
                                         kivalasztottSzamla.Kivonat.Bizonylatszam &&
                                     szamla.BeszallitoAdoszam ==
                                         kivalasztottSzamla.Kivonat.PartnerAdoszam;
            // The same applies to receipt rows, but only for a closed, non-voided receipt with no
            // unsaved rows.
            bool bevetelezesKapcsolatTetelHasonlit =
                nincsKapcsolat &&
                jobb.Length > 0 &&
                !folyamatbanLevoSor &&
                bevetelezesLista.SelectedItem
                    is NavBevetelezesListaSor
                        kivalasztottBevetelezes &&
                kivalasztottBevetelezes.MasodikSzintenKapcsolt &&
                kivalasztottBevetelezes.Bizonylat is { Lezart: true } biz &&
                !biz.Ervenytelenitve;
            tetelLista.SetValue(AlsoTetelMasodikSzintSzinezesePropertyKey,
                szamlatHasonlit || nincsEgyTetelPar);
            bevetelezesTetelLista.SetValue(AlsoTetelMasodikSzintSzinezesePropertyKey,
                szamlatHasonlit || bevetelezesKapcsolatTetelHasonlit);
            // Unlike szamlatHasonlit, this ignores obstacles, so a saved link hides the button
            // even while an obstacle exists.
            bool mentett = MasodikSzintEllenorzott(kapcsolat, bal, jobb);
            bool ervenyes = !mentett && tetelAkadaly is null;
            masodikSzintGomb.Visibility = ervenyes
                ? Visibility.Visible : Visibility.Collapsed;
            masodikSzintGomb.IsEnabled = ervenyes;
            masodikSzintGomb.Content = mentett
                ? "2. szint összekapcsolva"
                : "Összekapcsolás – 2. szint";
            masodikSzintGomb.ToolTip = !szamlatHasonlit
                ? tetelAkadaly ?? "A tételpárok áttekintése."
                : "A tételpárok mentve.";
        }

        private void MasodikSzint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MasodikSzintMentese(szoveg => JovahagyasiAblak(
                    "Második szintű összekapcsolás", szoveg,
                    "Összekapcsolás"));
            }
            catch (Exception ex)
            {
                // Reloads the pairing so the view drops any state left by a failed save.
                BetoltParositas(true);
                MuveletHiba("A második szint mentése", ex);
            }
        }

        /// <summary>
        /// Returns false when the user cancels or a code conflict stops the save; the follow-up
        /// refresh runs only after a save.
        /// </summary>
        internal bool MasodikSzintMentese(Func<string, bool>? jovahagy)
        {
            EllenorizAdatbazisCseret(true);
            if (!MentAktivMasodikSzintet(jovahagy))
                return false;
            FrissitMasodikSzintMenteseUtan();
            return true;
        }

        /// <summary>
        /// If the saved second level already matches, it returns true without writing.
        /// </summary>
        private bool MentAktivMasodikSzintet(Func<string, bool>? jovahagy)
        {
            var db = adatbazis;
            var (bal, jobb) = Tetelsorok();
            string? ervenytelenAkadaly = MasodikSzintAkadaly(bal, jobb, false);
            if (ervenytelenAkadaly is not null)
                throw new InvalidOperationException(ervenytelenAkadaly);
            var kivalasztottBevetelezes =
                (NavBevetelezesListaSor?)bevetelezesLista.SelectedItem;
            var kiinduloSzamla = szamla;
            var kiinduloKapcsolat = AktivElsoSzint()!;
            if (MasodikSzintEllenorzott(kiinduloKapcsolat, bal, jobb))
                return true;
            var kiinduloKapcsolatok = kapcsolatok!;
            var kiinduloTarolo = parositasTarolo!;
            var kiinduloKihagyas = NavMasodikSzintKezelo.KihagyottIndexek(bal,
                kiinduloKapcsolat.KihagyottTetelek,
                NavMasodikSzintKezelo.TortenetiHuf(szamla) ? jobb : null);
            var terv = NavMasodikSzintKezelo.Terv(
                bevetelezesTetelForras!.Value,
                kivalasztottBevetelezes!.Bizonylat!.Modositva,
                bal, jobb, tetelParok, kiinduloKihagyas);
            // Code conflicts are checked here only when no confirmation callback is given. A
            // conflict is shown in the status text, the tooltip and the error panel instead of
            // being thrown.
            if (jovahagy is null)
            {
                var kodUtkozes = KeszitKodUtkozesIndexet(
                        kiinduloKapcsolatok, [])
                    .Akadaly(kiinduloKapcsolat.NavSzamlaKulcs, terv);
                if (kodUtkozes is not null)
                {
                    allapotSzoveg.Text = kodUtkozes;
                    masodikSzintGomb.ToolTip = kodUtkozes;
                    MutatNavAdatatveteliHibat(kodUtkozes);
                    return false;
                }
            }
            NavMasodikSzintKezelo.EllenorizTermekKodokat(db, terv);
            if (jovahagy is not null)
            {
                // The preview lists each pair, for example "3. Name ↔ Product", under the invoice
                // and receipt numbers and the pair count.
                string szoveg = $"{kiinduloSzamla!.Bizonylatszam} ↔ " +
                                $"{kivalasztottBevetelezes!.Bizonylatszam}\n" +
                                $"{terv.Parok.Length} egyeztetett sor\n\n" +
                                string.Join("\n",
                                    terv.Parok.Select(p =>
                                        $"{bal[p.Bal].Tetel.Sorszam}. " +
                                        $"{NavBejovoTetelSor.NevetMegjelenit(bal[p.Bal].Tetel.Nev)} ↔ " +
                                        $"{jobb[p.Jobb].TermekNev}"));
                if (kiinduloKihagyas.Length > 0)
                {
                    szoveg += "\n\nSzándékosan kihagyott tételek\n" + string.Join(
                        "\n", kiinduloKihagyas.Select(i =>
                            $"{bal[i].Tetel.Sorszam}. " +
                            $"{NavBejovoTetelSor.NevetMegjelenit(bal[i].Tetel.Nev)} · " +
                            $"nettó {Ft(bal[i].Tetel.NettoOsszeg ?? 0)}"));
                }
                if (!jovahagy(szoveg))
                    return false;
            }

            // After confirmation the rows are read again. The save stops if the database object,
            // the loaded invoice, the link identity or the link revision changed, or if an
            // obstacle appeared.
            EllenorizAdatbazisCseret(true);
            (bal, jobb) = Tetelsorok();
            var mostaniSzamla = AktivElsoSzint();
            if (!ReferenceEquals(db, adatbazis) ||
                !ReferenceEquals(kiinduloSzamla, szamla) ||
                mostaniSzamla?.BevetelezesId != kiinduloKapcsolat.BevetelezesId ||
                mostaniSzamla.NavSzamlaKulcs != kiinduloKapcsolat.NavSzamlaKulcs ||
                kiinduloKapcsolatok.Revizio != kapcsolatok?.Revizio ||
                MasodikSzintAkadaly(bal, jobb, false) is not null)
                throw new InvalidOperationException(
                    "A számla, a bevételezés vagy a kapcsolat megváltozott. " +
                    "Nyisd meg újra az előnézetet.");
            var aktualisBevetelezes = (NavBevetelezesListaSor?)
                bevetelezesLista.SelectedItem;
            var aktualisTerv = NavMasodikSzintKezelo.Terv(
                bevetelezesTetelForras!.Value,
                aktualisBevetelezes!.Bizonylat!.Modositva,
                bal, jobb, tetelParok,
                NavMasodikSzintKezelo.KihagyottIndexek(bal,
                    mostaniSzamla.KihagyottTetelek,
                    NavMasodikSzintKezelo.TortenetiHuf(szamla) ? jobb : null));
            // Plans are compared by their JSON form, so any field difference counts as a change.
            if (JsonSerializer.Serialize(terv) !=
                JsonSerializer.Serialize(aktualisTerv))
                throw new InvalidOperationException(
                    "A tételpárok közben megváltoztak. " +
                    "Nyisd meg újra az előnézetet.");
            NavMasodikSzintKezelo.EllenorizTermekKodokat(db, aktualisTerv);
            // The write uses the store and links captured at the start, and the returned links
            // replace kapcsolatok.
            kapcsolatok = kiinduloTarolo.RogzitMasodikSzintet(
                kiinduloKapcsolatok, kiinduloKapcsolat, terv);
            return true;
        }

        private void FrissitMasodikSzintMenteseUtan()
        {
            EllenorizAdatbazisCseret(true);
            mentestKovetoFrissites?.Invoke();
        }

        /// <summary>
        /// Shows a modal text preview and returns true only when the confirm button sets
        /// DialogResult; Cancel or Esc gives false.
        /// </summary>
        private bool JovahagyasiAblak(string cim, string szoveg, string muvelet)
        {
            var tartalom = new DockPanel { Margin = new Thickness(14) };
            var gombok = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // The button bar is docked at the bottom and added first, so the TextBox added last
            // fills the remaining space.
            DockPanel.SetDock(gombok, Dock.Bottom);
            tartalom.Children.Add(gombok);
            tartalom.Children.Add(new TextBox
            {
                Text = szoveg, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            var ablak = new Window
            {
                Owner = Window.GetWindow(this), Title = cim, Content = tartalom,
                Width = 720, Height = 460, MinWidth = 440, MinHeight = 280,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            gombok.Children.Add(new Button
                { Content = "Mégse", IsCancel = true, MinWidth = 90,
                  Margin = new Thickness(0, 0, 8, 0) });
            var igen = new Button { Content = muvelet, MinWidth = 120 };
            igen.Click += (_, _) => ablak.DialogResult = true;
            gombok.Children.Add(igen);
            return ablak.ShowDialog() == true;
        }

        private void MuveletHiba(string cim, Exception ex)
        {
            // When the view has no window, the message box is shown without an owner.
            var ablak = Window.GetWindow(this);
            if (ablak is null)
                HangtalanMessageBox.Show(
                    ex.Message, cim, MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                HangtalanMessageBox.Show(
                    ablak, ex.Message, cim, MessageBoxButton.OK,
                    MessageBoxImage.Warning);
        }
    }
}
