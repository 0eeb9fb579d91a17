/*
 * Lets opted-in DataGrids page and wheel-scroll wherever focus sits. Setting Aktiv hooks a grid's
 * load, focus and wheel events. A loaded grid joins a per-window state object, and creating that
 * object attaches one window PageUp/PageDown handler that picks a target grid and pages it.
 * Outside callers use the helpers to keep the cursor on a clicked row, to scroll expanded details
 * into view, and to move the selection with the arrow keys. Each page or wheel step bumps a
 * per-grid counter, which cancels any pending details alignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF;

/// <summary>
/// Kijelölt DataGrid-ek számára: a racs akkor is lapozható, ha az
/// input fókusz a fejlécen vagy egy gombon áll.
/// </summary>
public static class DataGridGorgetes
{
	public static readonly DependencyProperty AktivProperty =
		DependencyProperty.RegisterAttached("Aktiv", typeof(bool), typeof(DataGridGorgetes),
			new PropertyMetadata(false, AktivValtozott));

	/// <summary>
	/// The window a grid joined is kept on the grid, so Lekapcsol reaches that window's state
	/// without looking the window up again.
	/// </summary>
	private static readonly DependencyProperty AblakProperty =
		DependencyProperty.RegisterAttached("Ablak", typeof(Window), typeof(DataGridGorgetes));

	private static readonly DependencyProperty AllapotProperty =
		DependencyProperty.RegisterAttached("Allapot", typeof(AblakAllapot), typeof(DataGridGorgetes));

	/// <summary>
	/// Per-grid request counter. MutatKibontottSort remembers the value it set, and paging, wheel
	/// scrolling or a newer call increments it, so an older pending alignment sees a mismatch and
	/// stops.
	/// </summary>
	private static readonly DependencyProperty ReszletGorgetesProperty =
		DependencyProperty.RegisterAttached("ReszletGorgetes", typeof(int), typeof(DataGridGorgetes), new PropertyMetadata(0));

	private sealed class AblakAllapot
	{
		internal readonly List<DataGrid> Racsok = new List<DataGrid>();
		/// <summary>
		/// The grid that was last focused or paged, used as a fallback target for PageUp/PageDown
		/// and cleared when that grid is unregistered.
		/// </summary>
		internal DataGrid? UtolsoAktiv;
	}

	public static void SetAktiv(DependencyObject elem, bool ertek) => elem.SetValue(AktivProperty, ertek);
	public static bool GetAktiv(DependencyObject elem) => (bool)elem.GetValue(AktivProperty);

	/// <summary>
	/// The cursor is read only while the grid's window is active. The same reader later checks that
	/// the pointer has not moved, and the mover rounds to whole pixels.
	/// </summary>
	internal static void KovetKattintottSort(DataGrid racs, object tetel)
	{
		var racsRef = racs;
		Func<Point?> mutato = () =>
		{
			if (!(Window.GetWindow(racsRef)?.IsActive ?? false) || !MainWindow.GetCursorPos(out MainWindow.KepernyoPont pont))
				return null;
			return new Point(pont.X, pont.Y);
		};
		var kezdet = mutato();
		if (kezdet is null) return;

		KovetKattintottSort(racsRef, tetel, kezdet.Value, mutato,
			cel => MainWindow.SetCursorPos((int)Math.Round(cel.X), (int)Math.Round(cel.Y)));
	}

	/// <summary>
	/// Keeps the pointer on a just-clicked row when the old selection's details collapse and shift
	/// that row. The row's screen top is taken now, measured again after layout, and the cursor is
	/// moved by the difference.
	/// </summary>
	internal static void KovetKattintottSort(DataGrid racs, object tetel, Point kezdet, Func<Point?> mutato, Action<Point> mozgat)
	{
		object? elozo = racs.SelectedItem;
		DataGridRow? kattintottSor;
		// Acts only if another item was selected with its details shown, and the clicked row is
		// realized, on screen and actually under the start point.
		if (elozo is null || ReferenceEquals(elozo, tetel) || racs.GetDetailsVisibilityForItem(elozo) != Visibility.Visible ||
			(kattintottSor = racs.ItemContainerGenerator.ContainerFromItem(tetel) as DataGridRow) is null ||
			PresentationSource.FromVisual(kattintottSor) is null ||
			!new Rect(kattintottSor.RenderSize).Contains(kattintottSor.PointFromScreen(kezdet)))
			return;

		double kezdetiSorY = kattintottSor.PointToScreen(new Point()).Y;

		racs.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
		{
			if (!racs.IsVisible || !ReferenceEquals(racs.SelectedItem, tetel) ||
				racs.GetDetailsVisibilityForItem(elozo!) == Visibility.Visible)
				return;

			if (racs.ItemContainerGenerator.ContainerFromItem(tetel) is not DataGridRow sor ||
				SorokMegjelenitoje(racs) is not ScrollContentPresenter sorok ||
				PresentationSource.FromVisual(sor) is null)
				return;

			double ujSorY = sor.PointToScreen(new Point()).Y;
			double csuszas = ujSorY - kezdetiSorY;
			// Example: the row top is 400 before and 250 after 150 px of details collapse above
			// it, so csuszas is -150 and a cursor at (x, 410) goes to (x, 260). Shifts under one
			// pixel are ignored.
			if (Math.Abs(csuszas) < 1d)
				return;

			var cel = new Point(kezdet.X, kezdet.Y + csuszas);
			// The pointer moves only if the target stays inside the rows area and the cursor is
			// still exactly at the click point, so the user's own movement wins.
			if (new Rect(sorok.RenderSize).Contains(sorok.PointFromScreen(cel)))
			{
				if (mutato() == kezdet)
					mozgat(cel);
			}
		}));
	}

	internal static void MutatKibontottSort(DataGrid racs, object tetel)
	{
		if (racs is null || tetel is null || !racs.Items.Contains(tetel)) return;

		// New request number. Igazit compares it with the counter to tell whether a newer request
		// or a scroll has superseded this one.
		int keres = (int)racs.GetValue(ReszletGorgetesProperty) + 1;
		racs.SetValue(ReszletGorgetesProperty, keres);

		object? forras = racs.ItemsSource;
		object? kijelolt = racs.SelectedItem;
		bool megszakitva = false;
		MouseButtonEventHandler egerKezelo = Megszakit;
		MouseWheelEventHandler gorgoKezelo = Megszakit;
		KeyEventHandler billentyuKezelo = Megszakit;
		// Any mouse press, wheel turn or key on the grid, even one already handled, cancels the
		// alignment.
		racs.AddHandler(UIElement.PreviewMouseDownEvent, egerKezelo, true);
		racs.AddHandler(UIElement.PreviewMouseWheelEvent, gorgoKezelo, true);
		racs.AddHandler(UIElement.PreviewKeyDownEvent, billentyuKezelo, true);
		RoutedEventHandler? vege = null;
		vege = (_, _) => { megszakitva = true; Leiratkozik(); };
		racs.Unloaded += vege;

		// A first pass runs at Loaded priority and a final pass at ContextIdle, after later
		// layout. Only the final pass unsubscribes, and it does so even if Igazit throws.
		racs.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Igazit));
		racs.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
		{
			try
			{
				Igazit();
			}
			finally
			{
				Leiratkozik();
			}
		}));

		void Megszakit(object sender, RoutedEventArgs e) => megszakitva = true;

		void Leiratkozik()
		{
			racs.RemoveHandler(UIElement.PreviewMouseDownEvent, egerKezelo);
			racs.RemoveHandler(UIElement.PreviewMouseWheelEvent, gorgoKezelo);
			racs.RemoveHandler(UIElement.PreviewKeyDownEvent, billentyuKezelo);
			racs.Unloaded -= vege;
		}

		void Igazit()
		{
			if (megszakitva || !racs.IsVisible || (int)racs.GetValue(ReszletGorgetesProperty) != keres ||
				!ReferenceEquals(forras, racs.ItemsSource) || !ReferenceEquals(kijelolt, racs.SelectedItem) ||
				!racs.Items.Contains(tetel) || racs.GetDetailsVisibilityForItem(tetel) != Visibility.Visible)
				return;

			// Scrolling can realize rows and change layout, so measuring and scrolling repeat up
			// to 8 times, until the remaining shift is under half a pixel.
			for (int k = 0; k < 8; k++)
			{
				racs.UpdateLayout();
				ScrollViewer? gorgeto = Gorgeto(racs);
				if (gorgeto?.Template?.FindName("PART_ScrollContentPresenter", gorgeto) is not ScrollContentPresenter sorok
					|| sorok.ActualHeight <= 0d
					|| racs.ItemContainerGenerator.ContainerFromItem(tetel) is not DataGridRow sor)
					return;
				DataGridDetailsPresenter reszletek = Gyermek<DataGridDetailsPresenter>(sor);
				DataGridCellsPresenter cellak = Gyermek<DataGridCellsPresenter>(sor);
				if (reszletek is null || reszletek.ActualHeight <= 0d)
					return;

				double felsoRacs = reszletek.TranslatePoint(new Point(), sorok).Y;
				double felsoSor = cellak is null ? felsoRacs : cellak.TranslatePoint(new Point(), sorok).Y;
				double als = felsoRacs + reszletek.ActualHeight;
				if (als - felsoSor > sorok.ActualHeight)
					felsoSor = felsoRacs;

				// Content taller than the viewport, or starting above it, scrolls to its top.
				// Otherwise the view scrolls only down, just enough to show the bottom. Example:
				// viewport 300, cells top 250, details top 280 and 120 high give bottom 400 and
				// shift 100, so the cells start at 150 and the details end at 300.
				double elmozdulas = als - felsoSor > sorok.ActualHeight || felsoSor < 0
					? felsoSor
					: Math.Max(0d, als - sorok.ActualHeight);
				if (Math.Abs(elmozdulas) < .5d)
					return;

				gorgeto!.ScrollToVerticalOffset(gorgeto.VerticalOffset + elmozdulas);
			}
		}
	}

	/// <summary>
	/// Sorrészlet-szerkesztőből fel/le nyíllal a szomszédos sort jelöli ki és görgeti elő, a fókuszt pedig
	/// a szerkesztőnek adja vissza: a <paramref name="fokuszal"/> a szerkesztő állapotát kapja, amelyet a
	/// billentyű forrásától felfelé az első, ilyen típusú Tag-et hordozó elem ad.
	/// </summary>
	internal static void KezelBillentyu(DataGrid racs, Delegate fokuszal, KeyEventArgs e)
	{
		var forras = e.OriginalSource as DependencyObject;
		if (e.Key != Key.Up && e.Key != Key.Down || racs.Items.Count == 0 || Szulo<ComboBox>(forras)?.IsDropDownOpen == true) return;

		// With no selection SelectedIndex is -1, so Down selects the first row. Out-of-range
		// results leave the key unhandled.
		int index = racs.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
		if (index < 0 || index >= racs.Items.Count) return;

		racs.SelectedIndex = index;
		racs.ScrollIntoView(racs.SelectedItem);
		e.Handled = true;

		// The delegate must take a parameter, and the type of its first parameter decides which
		// Tag counts as editor state.
		Type allapotTipus = fokuszal.Method.GetParameters()[0].ParameterType;
		// Only the nearest matching Tag is used. Without one, the selection still moves but focus
		// is not handed back.
		for (DependencyObject? elem = forras; elem is not null; elem = elem is Visual ? VisualTreeHelper.GetParent(elem) : LogicalTreeHelper.GetParent(elem))
		{
			if (elem is FrameworkElement { Tag: { } allapot } && allapotTipus.IsInstanceOfType(allapot))
			{
				fokuszal.DynamicInvoke(allapot);
				return;
			}
		}
	}

	private static T Gyermek<T>(DependencyObject elem) where T : DependencyObject
	{
		for (int k = 0; k < VisualTreeHelper.GetChildrenCount(elem); k++)
		{
			DependencyObject gyerek = VisualTreeHelper.GetChild(elem, k);
			if (gyerek is T kivalasztott) return kivalasztott;

			T? unoka = Gyermek<T>(gyerek);
			if (unoka is not null) return unoka;
		}

		return default!;
	}

	/// <summary>
	/// Handlers are removed before being added, so repeated true values do not stack them, and
	/// false leaves the grid unregistered.
	/// </summary>
	private static void AktivValtozott(DependencyObject elem, DependencyPropertyChangedEventArgs e)
	{
		if (elem is not DataGrid racs) return;

		racs.Loaded -= Betoltve;
		racs.Unloaded -= Eltavolitva;
		racs.RemoveHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(Fokusz));
		racs.PreviewMouseWheel -= Gorgo;
		Lekapcsol(racs);

		if (!(bool)e.NewValue) return;

		racs.Loaded += Betoltve;
		racs.Unloaded += Eltavolitva;
		racs.AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(Fokusz), true);
		racs.PreviewMouseWheel += Gorgo;
		if (racs.IsLoaded) Kapcsol(racs);
	}

	private static void Betoltve(object sender, RoutedEventArgs e) => Kapcsol((DataGrid)sender);
	private static void Eltavolitva(object sender, RoutedEventArgs e) => Lekapcsol((DataGrid)sender);

	/// <summary>
	/// Unregistering first keeps a grid in only one window's list, even if it loads twice or moves.
	/// </summary>
	private static void Kapcsol(DataGrid racs)
	{
		Lekapcsol(racs);

		Window? ablak = Window.GetWindow(racs);
		if (ablak is null) return;

		var allapot = ablak.GetValue(AllapotProperty) as AblakAllapot;
		if (allapot is null)
		{
			allapot = new AblakAllapot();
			ablak.SetValue(AllapotProperty, allapot);
			ablak.PreviewKeyDown += Billentyu;
		}

		allapot.Racsok.Add(racs);
		racs.SetValue(AblakProperty, ablak);
	}

	private static void Lekapcsol(DataGrid racs)
	{
		if (racs.GetValue(AblakProperty) is not Window ablak) return;

		if (ablak.GetValue(AllapotProperty) is AblakAllapot allapot)
		{
			allapot.Racsok.Remove(racs);
			if (ReferenceEquals(allapot.UtolsoAktiv, racs)) allapot.UtolsoAktiv = null;
			if (allapot.Racsok.Count == 0)
			{
				ablak.PreviewKeyDown -= Billentyu;
				ablak.ClearValue(AllapotProperty);
			}
		}

		racs.ClearValue(AblakProperty);
	}

	private static void Fokusz(object sender, KeyboardFocusChangedEventArgs e)
	{
		var racs = (DataGrid)sender;
		// Focus counts only when its nearest DataGrid ancestor is this grid, not a nested one.
		if (Szulo<DataGrid>(e.NewFocus as DependencyObject) is not DataGrid || !ReferenceEquals(Szulo<DataGrid>(e.NewFocus as DependencyObject), racs)) return;

		var allapot = (((Window?)racs.GetValue(AblakProperty))?.GetValue(AllapotProperty) as AblakAllapot);
		if (allapot is not null) allapot.UtolsoAktiv = racs;
	}

	private static void Billentyu(object sender, KeyEventArgs e)
		=> BillentyuEgermutatoval((Window)sender, e, Mouse.DirectlyOver as DependencyObject);

	private static void BillentyuEgermutatoval(Window ablak, KeyEventArgs e, DependencyObject? egerAlattiElem)
	{
		// Open combo drop-downs and multi-line text boxes keep their own paging keys.
		if (e.Handled || Keyboard.Modifiers != ModifierKeys.None || e.Key != Key.PageDown && e.Key != Key.PageUp) return;
		var forras = e.OriginalSource as DependencyObject;
		if (Szulo<ComboBox>(forras)?.IsDropDownOpen == true || Szulo<TextBox>(forras)?.AcceptsReturn == true) return;

		var allapot = (AblakAllapot)ablak.GetValue(AllapotProperty);
		// Target order: the grid under the mouse, then the grid holding the key source, then the
		// last active grid, then the first visible enabled grid.
		List<DataGrid> racsok = allapot.Racsok.Where(r => r.IsVisible && r.IsEnabled).ToList();
		if (Szulo<DataGrid>(egerAlattiElem) is not DataGrid celRacs || !racsok.Contains(celRacs))
			celRacs = Szulo<DataGrid>(forras);
		if (!racsok.Contains(celRacs!))
			celRacs = racsok.Contains(allapot.UtolsoAktiv!) ? allapot.UtolsoAktiv : racsok.FirstOrDefault();

		if (Gorgeto(celRacs) is not ScrollViewer gorgeto) return;

		// The counter bump cancels a pending alignment that would otherwise undo this page.
		celRacs!.SetValue(ReszletGorgetesProperty, (int)celRacs.GetValue(ReszletGorgetesProperty) + 1);
		if (e.Key == Key.PageDown) gorgeto.PageDown();
		else gorgeto.PageUp();
		allapot.UtolsoAktiv = celRacs;
		e.Handled = true;
	}

	private static void Gorgo(object sender, MouseWheelEventArgs e)
	{
		if (e.Handled) return;

		var racs = (DataGrid)sender;
		if (e.OriginalSource is not DependencyObject forras || Szulo<DataGrid>(forras) is not DataGrid || !ReferenceEquals(Szulo<DataGrid>(forras), racs)) return;
		if (Gorgeto(racs) is not ScrollViewer gorgeto || gorgeto.ScrollableHeight <= 0d) return;

		ScrollViewer? belsoGorgeto = Szulo<ScrollViewer>(forras);
		// A different scroll viewer under the pointer, such as one inside row details, keeps the
		// wheel.
		if (belsoGorgeto is not null && !ReferenceEquals(belsoGorgeto, gorgeto)) return;

		racs.SetValue(ReszletGorgetesProperty, (int)racs.GetValue(ReszletGorgetesProperty) + 1);
		// The wheel is raised again on the grid's own scroll viewer, and its Handled result stops
		// the original event.
		var lapozas = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = Mouse.MouseWheelEvent };
		gorgeto.RaiseEvent(lapozas);
		e.Handled = lapozas.Handled;
	}

	internal static ScrollViewer? Gorgeto(DataGrid? racs) => racs?.Template?.FindName("DG_ScrollViewer", racs) as ScrollViewer;

	internal static ScrollContentPresenter? SorokMegjelenitoje(DataGrid racs) =>
		Gorgeto(racs)?.Template?.FindName("PART_ScrollContentPresenter", Gorgeto(racs)!) as ScrollContentPresenter;

	private static T? Szulo<T>(DependencyObject? elem) where T : DependencyObject
	{
		while (elem is not null)
		{
			if (elem is T kivalasztott) return kivalasztott;

			// Non-visual elements such as text runs have no visual parent, so they climb the
			// logical tree instead.
			elem = elem is Visual || elem is System.Windows.Media.Media3D.Visual3D
				? VisualTreeHelper.GetParent(elem)
				: LogicalTreeHelper.GetParent(elem);
		}

		return null;
	}
}
