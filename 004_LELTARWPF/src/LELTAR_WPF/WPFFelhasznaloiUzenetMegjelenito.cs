/*
 * Static helpers that show every message box through HangtalanMessageBox. The question variants
 * turn the clicked button into a bool: true only for Yes or OK, so any other result counts as a
 * refusal. The three-way variant returns the raw result.
 */
using System.Windows;

namespace LELTAR_WPF
{
	internal static class WpfFelhasznaloiUzenetMegjelenito
	{
		internal static void Megjelenit(
			string uzenet)
		{
			HangtalanMessageBox.Show(uzenet, "", MessageBoxButton.OK,
				MessageBoxImage.None, MessageBoxResult.None);
		}

		/// <summary>
		/// Unlike the one-argument overload, lets the caller choose the title and icon.
		/// </summary>
		internal static void Megjelenit(
			string uzenet,
			string cim,
			MessageBoxImage kep)
		{
			HangtalanMessageBox.Show(uzenet, cim, MessageBoxButton.OK, kep,
				MessageBoxResult.None);
		}

		internal static bool IgenNemKerdes(
			string uzenet,
			string cim,
			MessageBoxImage kep,
			MessageBoxResult alapertelmezettValasz)
		{
			MessageBoxResult valasz = HangtalanMessageBox.Show(
				uzenet, cim, MessageBoxButton.YesNo, kep, alapertelmezettValasz);
			return valasz == MessageBoxResult.Yes;
		}

		internal static bool OkMegseKerdes(
			string uzenet,
			string cim,
			MessageBoxImage kep)
		{
			MessageBoxResult valasz = HangtalanMessageBox.Show(
				uzenet, cim, MessageBoxButton.OKCancel, kep,
				MessageBoxResult.None);
			return valasz == MessageBoxResult.OK;
		}

		internal static MessageBoxResult IgenNemMegseKerdes(
			string uzenet,
			string cim,
			MessageBoxImage kep,
			MessageBoxResult alapertelmezettValasz)
		{
			// Returns the result unchanged so the caller can tell No apart from Cancel.
			return HangtalanMessageBox.Show(uzenet, cim,
				MessageBoxButton.YesNoCancel, kep, alapertelmezettValasz);
		}
	}
}
