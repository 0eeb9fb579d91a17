/*
 * Shows a window for resolving barcode collisions found during import: on the left the incoming
 * item's data and its barcode text, on the right one of the colliding products chosen from a
 * drop-down. Edits in either text box are written back into the shared VonalkodUtkozesTerv, which
 * also checks internal-code collisions, regenerates codes, validates and hands the codes over. The
 * _betoltes flag silences the event handlers while controls are filled in code. Saving runs the
 * caller's callback and closes with a true result. Binding, when allowed, closes the same way but
 * also records the chosen product id.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>Importálás közbeni vonalkódütközés feloldása ablakban.</summary>
    public partial class VonalkodUtkozesWindow : Window
    {
        /// <summary>
        /// Shared plan; holds the left barcode text and every candidate product, and is mutated
        /// directly by the handlers.
        /// </summary>
        private readonly VonalkodUtkozesTerv _terv;
        /// <summary>
        /// Caller's persistence callback, run by Mentes_Click only after the plan has validated.
        /// </summary>
        private readonly Action _mentes;
        private readonly bool _kotesEngedelyezett;
        /// <summary>
        /// Product shown on the right; null when the plan has no products.
        /// </summary>
        private VonalkodUtkozesTermek _aktualis;
        /// <summary>
        /// True while controls are filled in code, so the change handlers do not copy those values
        /// back into the model.
        /// </summary>
        private bool _betoltes;

        internal VonalkodUtkozesWindow(
            VonalkodUtkozesTerv terv, Action mentes,
            bool kotesEngedelyezett = false)
        {
            _terv = terv ?? throw new ArgumentNullException(nameof(terv));
            _mentes = mentes ?? throw new ArgumentNullException(nameof(mentes));
            _kotesEngedelyezett = kotesEngedelyezett;
            InitializeComponent();

            // Set before the left text box is filled so BalVonalkodok_TextChanged does not write
            // the initial text back.
            _betoltes = true;
            balAdatok.Content = new VonalkodUtkozesTermekMegjelenites(_terv.Adatok);
            balVonalkodok.Text = _terv.VonalkodokSzoveg ?? "";
            foreach (VonalkodUtkozesTermek termek in _terv.Termekek)
            {
                termekValaszto.Items.Add(new ComboBoxItem
                {
                    Content = termek.TermekId + " – " + termek.Adatok.Nev,
                    Tag = termek
                });
            }

            termekValaszto.Visibility = _terv.Termekek.Count > 1
                ? Visibility.Visible : Visibility.Collapsed;
            // Cleared before SelectedIndex is set so that TermekValaszto_SelectionChanged runs and
            // fills the right side for the first product.
            _betoltes = false;
            termekValaszto.SelectedIndex = _terv.Termekek.Count > 0 ? 0 : -1;
            // Placed after the selection because _aktualis is only set by the SelectionChanged
            // handler.
            kotesGomb.Visibility = _kotesEngedelyezett && _aktualis != null
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Non-null only after Kotes_Click, which lets the caller tell a binding apart from a plain
        /// save, since both close with a true result.
        /// </summary>
        internal int? KivalasztottTermekId { get; private set; }

        private void TermekValaszto_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (_betoltes)
                return;
            // Stores the edited text into the product being left, so switching products does not
            // lose its edits.
            if (_aktualis != null)
                _aktualis.VonalkodokSzoveg = jobbVonalkodok.Text;
            _aktualis = (termekValaszto.SelectedItem as ComboBoxItem)?.Tag as
                VonalkodUtkozesTermek;
            _betoltes = true;
            jobbAdatok.Content = _aktualis == null
                ? null
                : new VonalkodUtkozesTermekMegjelenites(_aktualis.Adatok);
            jobbVonalkodok.Text = _aktualis?.VonalkodokSzoveg ?? "";
            jobbVonalkodok.IsEnabled = _aktualis != null;
            _betoltes = false;
            FrissitSajatKodot();
        }

        private void BalVonalkodok_TextChanged(object sender,
            TextChangedEventArgs e)
        {
            // Also returns while the regenerate button field is still unset, because
            // FrissitSajatKodot uses it.
            if (_betoltes || _terv == null || ujrageneralas == null)
                return;
            _terv.VonalkodokSzoveg = balVonalkodok.Text;
            FrissitSajatKodot();
        }

        private void JobbVonalkodok_TextChanged(object sender,
            TextChangedEventArgs e)
        {
            if (_betoltes || _aktualis == null)
                return;
            _aktualis.VonalkodokSzoveg = jobbVonalkodok.Text;
        }

        /// <summary>
        /// Shows the current product's own barcode and shows the regenerate button only when the
        /// plan reports that the product's internal code collides.
        /// </summary>
        private void FrissitSajatKodot()
        {
            sajatVonalkod.Text = _aktualis?.SajatVonalkod ?? "";
            ujrageneralas.Visibility = _aktualis != null &&
                _terv.BelsoKodUtkozik(_aktualis)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Ujrageneralas_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the collision check because the state may have changed since the button was
            // shown.
            if (_aktualis == null || !_terv.BelsoKodUtkozik(_aktualis))
                return;
            try
            {
                _terv.Ujrageneral(_aktualis);
                FrissitSajatKodot();
                hibaSzoveg.Text = "";
            }
            catch (Exception ex)
            {
                // Failures stay inside the window as text and do not close it.
                hibaSzoveg.Text = ex.Message;
            }
        }

        private void Mentes_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the duration so a second click cannot start a parallel save; finally
            // turns it back on.
            mentesGomb.IsEnabled = false;
            try
            {
                // Copies both text boxes again so the model matches what is on screen even if a
                // change event was skipped.
                _terv.VonalkodokSzoveg = balVonalkodok.Text;
                if (_aktualis != null)
                    _aktualis.VonalkodokSzoveg = jobbVonalkodok.Text;
                // Order matters: validate, persist, then hand the codes over. Any exception stops
                // the later steps and leaves the window open with the message.
                _terv.Ellenoriz();
                _mentes();
                _terv.AtadKodokat();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                hibaSzoveg.Text = "A vonalkódok mentése nem sikerült: " + ex.Message;
            }
            finally
            {
                mentesGomb.IsEnabled = true;
            }
        }

        private void Kotes_Click(object sender, RoutedEventArgs e)
        {
            if (!_kotesEngedelyezett || _aktualis == null)
                return;
            KivalasztottTermekId = _aktualis.TermekId;
            DialogResult = true;
        }
    }

    /// <summary>
    /// Read-only snapshot of a product's data for the data-bound panels. Article numbers are joined
    /// with ", ", so ["A1","B2"] gives "A1, B2", and null gives an empty string.
    /// </summary>
    internal sealed class VonalkodUtkozesTermekMegjelenites
    {
        internal VonalkodUtkozesTermekMegjelenites(UjTermekAdatok adatok)
        {
            Nev = adatok.Nev;
            Cikkszam = string.Join(", ",
                adatok.Cikkszamok ?? System.Linq.Enumerable.Empty<string>());
            Mertekegyseg = adatok.Mertekegyseg;
            Kategoria = adatok.Kategoria;
            BruttoEladasiAr = adatok.BruttoEladasiAr;
        }

        public string Nev { get; }
        public string Cikkszam { get; }
        public string Mertekegyseg { get; }
        public string Kategoria { get; }
        public decimal? BruttoEladasiAr { get; }
    }
}
