/*
 * Shows a confirmation dialog that only succeeds after the user retypes a random four-digit code
 * displayed in the window. Pasting into the input is blocked twice, through the DataObject pasting
 * handler and through the Paste command, so the code has to be typed. Megerosit builds the window,
 * sets its owner when one is given, and returns true only when Megerosites_Click has set
 * DialogResult to true.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace LELTAR_WPF
{
    public partial class NegyjegyuMegerositoWindow : Window
    {
        public NegyjegyuMegerositoWindow(string cim, string uzenet, string gombFelirat)
        {
            InitializeComponent();
            Title = cim;
            magyarazat.Text = uzenet;
            megerosites.Content = gombFelirat;
            kodKijelzes.Text = KeszitKodot();
            DataObject.AddPastingHandler(kodBevitel, (_, e) => e.CancelCommand());
            CommandManager.AddPreviewExecutedHandler(kodBevitel, (_, e) =>
            {
                if (e.Command == ApplicationCommands.Paste)
                    e.Handled = true;
            });
            Loaded += (_, _) => kodBevitel.Focus();
        }

        /// <summary>
        /// The upper bound of GetInt32 is exclusive, so the code is 1000–9999: always four digits,
        /// never with a leading zero.
        /// </summary>
        internal static string KeszitKodot()
        {
            return System.Security.Cryptography.RandomNumberGenerator
                .GetInt32(1000, 10000)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private bool KodHelyes()
        {
            return string.Equals(kodBevitel.Text, kodKijelzes.Text, StringComparison.Ordinal)
                && kodBevitel.Text.Length == 4;
        }

        private void KodValtozott(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (megerosites != null)
                megerosites.IsEnabled = KodHelyes();
        }

        private void Megerosites_Click(object sender, RoutedEventArgs e)
        {
            // The code is checked again here, not only through the button's IsEnabled state.
            if (KodHelyes())
                DialogResult = true;
        }

        internal static bool Megerosit(Window? owner, string cim, string uzenet, string gombFelirat)
        {
            var ablak = new NegyjegyuMegerositoWindow(cim, uzenet, gombFelirat);
            if (owner != null)
                ablak.Owner = owner;
            return ablak.ShowDialog() == true;
        }
    }
}
