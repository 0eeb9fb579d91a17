/*
 * Shows the current licence state in a window and lets the user activate with a code or fetch a
 * renewed licence. The constructor builds the layout in code and wires both buttons through Fut.
 * Fut disables input, runs the chosen AsztaliLicenc call with the window's cancellation token,
 * then redraws the state and turns the result code into a feedback line. FrissitAllapotot turns a
 * LicencAllapot into status text, adds the usage state from BizonylatLicencKapu when one is
 * active, and decides which controls are visible and enabled. Closing the window sets bezart and
 * cancels the token, so operations that finish late leave the UI alone.
 */
namespace LELTAR_WPF.Licenc;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

internal sealed class LicencAblak : Window
{
    /// <summary>
    /// Shared by the verification result and the operation result. The 60 seconds in the text
    /// matches LicencEllenorzo.OraElteresToleranciaMasodperc.
    /// </summary>
    private const string OraElteresUzenet =
        "A számítógép órája több mint 60 másodperccel eltér a licenckiszolgáló órájától. " +
        "Szinkronizáld a Windows rendszeróráját, majd próbáld újra.";

    private readonly AsztaliLicenc licenc;
    private readonly TextBlock allapot = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBlock visszajelzes = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock kodFelirat = new() { Text = "Aktiválókód" };
    /// <summary>
    /// 43 is the only length that LicencFormatum.Titok accepts.
    /// </summary>
    private readonly PasswordBox kod = new() { MaxLength = 43, Margin = new Thickness(0, 4, 0, 10) };
    private readonly Button aktivalas = new() { Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button frissites = new() { Content = "Megújított licenc lekérése" };
    /// <summary>
    /// Every operation started by Fut gets this token. OnClosed cancels and disposes it.
    /// </summary>
    private readonly CancellationTokenSource bezaras = new();
    /// <summary>
    /// Checked after each await, because the window may have closed while a request was running.
    /// </summary>
    private bool bezart;

    internal LicencAblak(AsztaliLicenc licenc)
    {
        this.licenc = licenc;
        Title = "LELTÁR licenc"; Width = 540; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        Content = new StackPanel { Margin = new Thickness(16), Children =
        {
            allapot, kodFelirat, kod,
            new StackPanel { Orientation = Orientation.Horizontal, Children = { aktivalas, frissites } },
            visszajelzes
        } };
        aktivalas.Click += async (_, _) =>
        {
            // The code is copied and the box cleared before the await, so the box is empty
            // whatever the operation returns.
            var bevittKod = kod.Password;
            kod.Clear();
            await Fut(token => licenc.AktivalAsync(bevittKod, token));
        };
        // FrissitAsync already has the Func<CancellationToken, Task<LicencMuveletEredmeny>> shape,
        // so it is passed as a method group.
        frissites.Click += async (_, _) => await Fut(licenc.FrissitAsync);
        // Fills in the stored state before the window is first shown.
        FrissitAllapotot(licenc.Olvas());
    }

    protected override void OnClosed(EventArgs e)
    {
        // The flag is set before Cancel so that a continuation woken by the cancellation already
        // sees bezart and exits. It also lets the OperationCanceledException filter in Fut swallow
        // the exception.
        bezart = true;
        bezaras.Cancel();
        bezaras.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Fut never turns the controls back on itself. Its call to FrissitAllapotot re-enables them
    /// according to the new state.
    /// </summary>
    private async Task Fut(Func<CancellationToken, Task<LicencMuveletEredmeny>> muvelet)
    {
        aktivalas.IsEnabled = frissites.IsEnabled = kod.IsEnabled = false;
        visszajelzes.Text = "Kapcsolódás a licenckiszolgálóhoz…";
        try
        {
            var eredmeny = await muvelet(bezaras.Token);
            // The window has closed, so its controls are not updated any more.
            if (bezart) return;
            FrissitAllapotot(eredmeny.Allapot);
            // Unmapped codes get the generic text. When SzerverKod is not empty it is appended in
            // parentheses, for example " (abc)".
            visszajelzes.Text = eredmeny.Kod switch
            {
                LicencMuveletKod.Siker => "A licenc mentése sikerült.",
                LicencMuveletKod.HibasAktivalokod => "Ellenőrizd az aktiválókódot.",
                LicencMuveletKod.BeallitasiHiba => "A kiadás licencellenőrző kulcskészlete hiányzik vagy hibás.",
                LicencMuveletKod.HalozatiHiba or LicencMuveletKod.SzerverNemElerheto => "A licenckiszolgáló jelenleg nem érhető el.",
                LicencMuveletKod.LejartValasz => "A kiszolgáló korábbi, lejárt licencet adott vissza. Kérd le a megújított licencet.",
                LicencMuveletKod.OraElteres => OraElteresUzenet,
                _ => "A licencművelet nem sikerült." + (eredmeny.SzerverKod is { Length: > 0 } k ? $" ({k})" : "")
            };
        }
        catch (OperationCanceledException) when (bezart) { }
        catch (Exception)
        {
            // This also catches cancellation while the window is still open. The stored state is
            // reread so that the controls are re-enabled to match it instead of staying disabled.
            if (bezart) return;
            FrissitAllapotot(licenc.Olvas());
            visszajelzes.Text = "A licencművelet megszakadt. Ellenőrizd a kapcsolatot és próbáld újra.";
        }
    }

    private void FrissitAllapotot(LicencAllapot licencAllapot)
    {
        // Empty when there is no Jogosultsag. Otherwise the expiry is shown in local time.
        var lejarat = licencAllapot.Jogosultsag?.LejaratUtc.ToLocalTime().ToString("yyyy. MM. dd. HH:mm") ?? "";
        allapot.Text = licencAllapot.Ellenorzes switch
        {
            LicencEllenorzes.Ervenyes => $"Érvényes {(licencAllapot.Jogosultsag?.Probalicenc == true ? "próbalicenc" : "licenc")}. Lejárat {lejarat}.",
            LicencEllenorzes.Lejart => $"A {(licencAllapot.Jogosultsag?.Probalicenc == true ? "próbalicenc" : "licenc")} lejárt ({lejarat}).",
            LicencEllenorzes.BeallitasiHiba => "Hiányzik vagy hibás a kiadás licencellenőrző kulcskészlete.",
            LicencEllenorzes.NincsLicenc => "A program aktiválásra vár.",
            LicencEllenorzes.OraElteres => OraElteresUzenet,
            _ => "A helyi licenc jelenleg nem ellenőrizhető. Kérd le ismét a licencet."
        };
        // Aktiv may be null, and then no usage lines are added.
        var hasznalatiAllapot = BizonylatLicencKapu.Aktiv?.HasznalatiAllapot();
        if (hasznalatiAllapot is not null)
        {
            if (hasznalatiAllapot.Mod != LicencHasznalatiMod.Ervenyes)
                allapot.Text += "\n" + HasznalatiAllapotFelirata(hasznalatiAllapot);
            if (hasznalatiAllapot.Mod == LicencHasznalatiMod.TurelmiIdo)
                allapot.Text += "\nA türelmi idő a két határ közül az első elérésekor ér véget.";
            if (hasznalatiAllapot.Mod == LicencHasznalatiMod.CsakOlvashato)
                allapot.Text += "\nA helyesbítés, a sztornózás és a már kiállított számlák NAV-adatszolgáltatása továbbra is elérhető.";
        }
        // On BeallitasiHiba every control is disabled.
        var eszkozIndithato = licencAllapot.Ellenorzes != LicencEllenorzes.BeallitasiHiba;
        var aktivalt = licencAllapot.AktivalasId is not null;
        // The code box is shown only before activation and with no pending activation. If an
        // activation is pending, the box is hidden and the button reads as the continue action.
        kodFelirat.Visibility = kod.Visibility = eszkozIndithato && !aktivalt && !licencAllapot.VanFuggoAktivalas
            ? Visibility.Visible : Visibility.Collapsed;
        kod.IsEnabled = eszkozIndithato;
        aktivalas.Content = licencAllapot.VanFuggoAktivalas ? "Aktiválás folytatása" : "Aktiválás";
        // The button stays visible after activation only while an activation is still pending.
        aktivalas.Visibility = eszkozIndithato && (!aktivalt || licencAllapot.VanFuggoAktivalas)
            ? Visibility.Visible : Visibility.Collapsed;
        aktivalas.IsEnabled = eszkozIndithato;
        // Refreshing needs an existing AktivalasId.
        frissites.IsEnabled = eszkozIndithato && aktivalt;
    }

    /// <summary>
    /// Any mode other than Ervenyes or TurelmiIdo is labelled read-only. The remaining days and
    /// documents are appended only when TurelmiHatar is set, for example "Türelmi idő · Hátralévő 3
    /// nap és 10 bizonylat".
    /// </summary>
    internal static string HasznalatiAllapotFelirata(LicencHasznalatiAllapot allapot) =>
        allapot.Mod == LicencHasznalatiMod.Ervenyes ? "Érvényes licenc" :
        $"{(allapot.Mod == LicencHasznalatiMod.TurelmiIdo ? "Türelmi idő" : "Csak olvasható")}" +
        (allapot.TurelmiHatar is null ? "" :
            $" · Hátralévő {allapot.HatralevoNap} nap és {allapot.HatralevoBizonylat} bizonylat");
}
