/*
 * Modal dialog that lets the user confirm or change the payment due date of a transfer invoice. It
 * computes the transfer default from the invoice date, preselects it in the date picker and
 * refreshes a summary label whenever the selection changes. On OK it requires a date and asks for
 * confirmation if the date is earlier than the invoice date. It then exposes the date through
 * KivalasztottFeluliras only if it differs from the default.
 */
using System;
using System.Windows;

namespace LELTAR_WPF
{
    public partial class SzamlaFizetesiHataridoWindow : Window
    {
        /// <summary>
        /// Both dates are stored without a time part, so equality checks against the picker's date
        /// work.
        /// </summary>
        private readonly DateTime szamlaKelte;
        private readonly DateTime alapertelmezettHatarido;

        /// <summary>
        /// Null after OK means the default was kept. It also stays null when the dialog is
        /// cancelled, so the dialog result must be checked as well.
        /// </summary>
        internal DateTime? KivalasztottFeluliras { get; private set; }

        internal SzamlaFizetesiHataridoWindow(DateTime szamlaKelte)
        {
            InitializeComponent();

            this.szamlaKelte = szamlaKelte.Date;
            // The method is fixed as transfer, so this is always the issue date plus the transfer
            // day count.
            alapertelmezettHatarido = SzamlaFizetesiHataridoSzabaly
                .AlapertelmezettHatarido(this.szamlaKelte, "atutalas");

            LeirasText.Text =
                "Átutalásos számla. Az alapértelmezett fizetési határidő " +
                $"{SzamlaFizetesiHataridoSzabaly.AtutalasAlapertelmezettNapok.ToString()} " +
                "naptári nap. Szükség esetén írd át a dátumot.\r\n\r\n" +
                "Számla kelte: " + DatumFelirat(this.szamlaKelte);

            HataridoDatePicker.SelectedDate = alapertelmezettHatarido;
            FrissitDatumFeliratot();

            // Focus is deferred until Loaded, when the picker is part of a shown window.
            Loaded += (_, _) => HataridoDatePicker.Focus();
        }

        private void HataridoDatePicker_SelectedDateChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            FrissitDatumFeliratot();
        }

        private void Rendben_Click(object sender, RoutedEventArgs e)
        {
            if (!HataridoDatePicker.SelectedDate.HasValue)
            {
                // With no date chosen, the dialog stays open instead of closing with a result.
                HangtalanMessageBox.Show(
                    this,
                    "Adj meg fizetési határidőt.",
                    "Fizetési határidő",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var kivalasztottHatarido = HataridoDatePicker.SelectedDate.Value.Date;

            if (SzamlaFizetesiHataridoSzabaly
                    .FigyelmeztetestIgenyel(szamlaKelte, kivalasztottHatarido))
            {
                // No is passed as the default answer; any answer other than Yes returns without
                // closing, so the user can pick another date.
                var valasz = HangtalanMessageBox.Show(
                    this,
                    "A megadott fizetési határidő korábbi a számla kelténél.\r\n\r\n" +
                    "Biztosan ezt a dátumot szeretnéd használni?",
                    "Szokatlan fizetési határidő",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (valasz != MessageBoxResult.Yes)
                    return;
            }

            // Comparing with the default here is what turns an unchanged selection into null.
            KivalasztottFeluliras = SzamlaFizetesiHataridoSzabaly
                .FelulirasHaElterAzAlapertektol(
                    szamlaKelte,
                    "atutalas",
                    kivalasztottHatarido);

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void FrissitDatumFeliratot()
        {
            if (!HataridoDatePicker.SelectedDate.HasValue)
            {
                KivalasztottDatumText.Text = "Nincs kiválasztott dátum.";
                return;
            }

            var kivalasztottHatarido = HataridoDatePicker.SelectedDate.Value.Date;
            // The label compares against the stored default, so a manually picked date that equals
            // the default still reads as the default.
            var megjegyzes = kivalasztottHatarido == alapertelmezettHatarido
                ? " (8 napos alapérték)"
                : " (egyedileg megadva)";

            KivalasztottDatumText.Text =
                "Végleges fizetési határidő: " +
                DatumFelirat(kivalasztottHatarido) +
                megjegyzes;
        }

        private static string DatumFelirat(DateTime datum)
        {
            // The quoted colons are literal separators, so the output has year, month and day
            // joined by colons, independent of culture.
            return datum.ToString("yyyy':'MM':'dd");
        }
    }
}
