/*
 * Records developer timings in a per-process temp log while Aktiv is set. Mer returns a disposable
 * that measures from creation to Dispose, or null when inactive; a using statement accepts null.
 * FigyelFelulete logs UI-thread stalls by timing a 200 ms background-priority timer on the
 * window's dispatcher. Each line is written on the thread pool under a lock, and IO or access
 * errors are dropped.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class FejlesztoiIdomeres
{
	private static readonly object zar = new();
	/// <summary>
	/// Volatile, so a change made on one thread is seen by reads on the UI and pool threads.
	/// </summary>
	private static volatile bool aktiv = LeltarProgramValtozatKezelo.Fejlesztoi;

	internal static bool Aktiv { get => aktiv; set => aktiv = value; }

	internal static string NaploUt => Path.Combine(Path.GetTempPath(), $"LELTAR-szamlazas-{Environment.ProcessId}.log");

	internal static IDisposable Mer(string szakasz)
	{
		return Aktiv ? new Meres(szakasz) : null;
	}

	internal static void FigyelFelulete(Window ablak, string nev = "Számlakép")
	{
		Stopwatch ora = new();
		System.Windows.Threading.DispatcherTimer timer = new(
			System.Windows.Threading.DispatcherPriority.Background, ablak.Dispatcher)
		{Interval = TimeSpan.FromMilliseconds(200)};
		// The stopwatch restarts at render, so the first tick measures from that point.
		ablak.ContentRendered += (_, _) => { ora.Restart(); timer.Start(); };
		timer.Tick += (_, _) =>
		{
			double ms = ora.Elapsed.TotalMilliseconds;
			ora.Restart();
			// For example, a tick arriving 750 ms after the previous one logs 750.000 ms, while a
			// tick at 480 ms is ignored.
			if (Aktiv && ms > 500) { Rogzit(DateTime.UtcNow, nev + ": UI-tick intervallum (200 ms helyett)", ms, Environment.CurrentManagedThreadId); }
		};
		ablak.Closed += (_, _) => timer.Stop();
	}

	private static void Rogzit(DateTime kezdet, string szakasz, double ms, int szal)
	{
		// The line holds the round-trip timestamp, the phase, the milliseconds to three decimals
		// and the thread id, separated by tabs.
		string sor = string.Format(
			CultureInfo.InvariantCulture,
			"{0:O}\t{1}\t{2:F3} ms\tszál={3}\n",
			kezdet,
			szakasz,
			ms,
			szal);
		ThreadPool.QueueUserWorkItem(_ =>
		{
			// The lock keeps concurrent pool items from appending to the file at the same time.
			try { lock (zar) { File.AppendAllText(NaploUt, sor); } }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		});
	}

	private sealed class Meres(string szakasz) : IDisposable
	{
		private readonly Stopwatch ora = Stopwatch.StartNew();
		private readonly DateTime kezdet = DateTime.UtcNow;
		private readonly int szal = Environment.CurrentManagedThreadId;
		private bool lezart;

		public void Dispose()
		{
			// Repeated Dispose calls record the measurement only once.
			if (lezart) { return; }
			lezart = true;
			ora.Stop();
			Rogzit(kezdet, szakasz, ora.Elapsed.TotalMilliseconds, szal);
		}
	}
}
