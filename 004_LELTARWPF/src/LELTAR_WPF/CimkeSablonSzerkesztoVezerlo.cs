/*
 * Drives a label template editor. It keeps working copies of the templates loaded from a store,
 * separate snapshots of their last stored state, the current template and object selection, and
 * the list of offered label sizes. Each editing method changes the selected template or object and
 * then calls UjraRenderel, which rebuilds the validation errors, the render plan and the preview
 * image for the current sample product. Saves reload a fresh copy of the stored collection, change
 * it and write it back whole. Barcode resizing combines the module length of the sample product's
 * encoded barcode, the safe area and the quiet-zone bounds recorded by FrissitNyomtatoTeruletet.
 * Printing derives the plan again at the printer profile's raster class and sends the rendered
 * image to the printer output.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace LELTAR_WPF;

internal sealed class CimkeSablonSzerkesztoVezerlo
{
    /// <summary>
    /// Built-in sizes offered even when the store holds none. The first one is exposed as
    /// AlapMeret. They can still be hidden by listing them among the deleted sizes.
    /// </summary>
    private static readonly CimkeMeret[] AlapMeretek = new[]
    {
        new CimkeMeret { SzelessegMm = 30m, MagassagMm = 15m },
        new CimkeMeret { SzelessegMm = 40m, MagassagMm = 20m },
        new CimkeMeret { SzelessegMm = 50m, MagassagMm = 30m }
    };

    private readonly ICimkeSablonTarolo tarolo;
    private readonly ICimkeRaszterRenderelo renderelo;
    private readonly ICimkeNyomtatoKimenet nyomtato;
    /// <summary>
    /// Working copies shown and edited in the editor, keyed by template identifier. Drafts that
    /// were never stored live only here.
    /// </summary>
    private readonly Dictionary<Guid, CimkeSablon> sablonok = new();
    /// <summary>
    /// Deep-copied snapshots of each template as last loaded or stored. They serve as the baseline
    /// for KivalasztottSablonMentett, FelulirasiCel and the overwrite rule, so they must never
    /// share instances with sablonok.
    /// </summary>
    private readonly Dictionary<Guid, CimkeSablon> mentettSablonok = new();
    /// <summary>
    /// Identifiers of templates whose name is generated from the label size rather than typed by
    /// the user. Size changes and save-as regenerate names only for these.
    /// </summary>
    private readonly HashSet<Guid> automatikusNevek = new();
    /// <summary>
    /// Cleared and refilled on every UjraRenderel. Nyomtathato requires it to be empty.
    /// </summary>
    private readonly List<string> validaciosHibak = new();
    /// <summary>
    /// Sample product used for previews. While it is null no rendering happens and barcode sizing
    /// throws.
    /// </summary>
    private CimkeTermekAdatok? termek;
    /// <summary>
    /// Printer context recorded by FrissitNyomtatoTeruletet. VonalkodSzerkesztesiHatar uses it only
    /// while teruletSablon is the same instance as the selected template.
    /// </summary>
    private CimkeNyomtatoProfil? teruletProfil;
    private CimkeSablon? teruletSablon;
    private int teruletDpiX;
    /// <summary>
    /// Custom sizes from the store. Replaced after each successful size-list save.
    /// </summary>
    private IReadOnlyList<CimkeMeret> mentettMeretek = Array.Empty<CimkeMeret>();
    /// <summary>
    /// Sizes hidden from ElerhetoMeretek, built-in ones included.
    /// </summary>
    private IReadOnlyList<CimkeMeret> toroltMeretek = Array.Empty<CimkeMeret>();

    internal CimkeSablonSzerkesztoVezerlo(
        ICimkeSablonTarolo tarolo,
        ICimkeRaszterRenderelo renderelo,
        ICimkeNyomtatoKimenet nyomtato)
    {
        this.tarolo = tarolo ?? throw new ArgumentNullException(nameof(tarolo));
        this.renderelo = renderelo ?? throw new ArgumentNullException(nameof(renderelo));
        this.nyomtato = nyomtato ?? throw new ArgumentNullException(nameof(nyomtato));
    }

    /// <summary>
    /// Returns a new read-only snapshot on each call, so later dictionary changes do not show
    /// through it.
    /// </summary>
    internal IReadOnlyList<CimkeSablon> Sablonok => new ReadOnlyCollection<CimkeSablon>(sablonok.Values.ToList());
    internal static CimkeMeret AlapMeret => AlapMeretek[0];
    /// <summary>
    /// Merges the built-in, stored custom, per-template and selected-template sizes. It drops
    /// nulls, non-positive sizes and deleted sizes, removes duplicates by width and height, and
    /// orders by width then height. For example, 40x20 appearing both built-in and in a template is
    /// listed once.
    /// </summary>
    internal IEnumerable<CimkeMeret> ElerhetoMeretek => AlapMeretek
        .Concat(mentettMeretek)
        .Concat(sablonok.Values.Select(sablon => sablon.CimkeMeret))
        .Append(KivalasztottSablon?.CimkeMeret)
        .Where(meret => meret is not null && meret.SzelessegMm > 0 && meret.MagassagMm > 0
            && !toroltMeretek.Any(torolt => AzonosMeret(torolt, meret)))
        .DistinctBy(meret => (meret!.SzelessegMm, meret.MagassagMm))
        .OrderBy(meret => meret!.SzelessegMm)
        .ThenBy(meret => meret!.MagassagMm)!;
    internal CimkeSablon? KivalasztottSablon { get; private set; }
    internal Func<Guid, bool>? SablonKotottLekerdezes { get; set; }
    /// <summary>
    /// True only when the selected template's identifier has a stored snapshot. A draft from
    /// UjSablon stays false until it is saved.
    /// </summary>
    internal bool KivalasztottSablonMentett =>
        KivalasztottSablon is not null && mentettSablonok.ContainsKey(KivalasztottSablon.Azonosito);
    internal string? FelulirasiCel =>
        KivalasztottSablonMentett ? mentettSablonok[KivalasztottSablon!.Azonosito].Nev : null;
    /// <summary>
    /// A bound template can be overwritten only if the rule object finds that the edited state
    /// differs from the stored snapshot just in layout and font formatting. An unbound template
    /// only has to be saved already.
    /// </summary>
    internal bool Felulirhato(bool kotott) =>
        KivalasztottSablonMentett && (!kotott
            || CimkeSablonFelulirasiSzabaly.CsakElrendezesEsBetuformazas(
                mentettSablonok[KivalasztottSablon!.Azonosito], KivalasztottSablon));
    internal string? MintatermekSajatVonalkod { get; private set; }
    internal CimkeObjektum? KivalasztottObjektum { get; private set; }
    internal CimkeRenderEredmeny? AktualisRenderEredmeny { get; private set; }
    internal CimkeRenderTerv? AktualisRenderTerv { get; private set; }
    internal IReadOnlyList<string> ValidaciosHibak => validaciosHibak.AsReadOnly();
    /// <summary>
    /// Needs a render result, no validation errors and at least one object. The result is null
    /// whenever no template or product is set.
    /// </summary>
    internal bool Nyomtathato => AktualisRenderEredmeny is not null && validaciosHibak.Count == 0
                                 && KivalasztottSablon?.Objektumok.Count > 0;

    /// <summary>
    /// Rebuilds all editor state from the store. Each template is deep-copied twice, once into the
    /// working map and once into the baseline, so editing never alters the baseline. Null entries
    /// are skipped, and for a repeated identifier the later entry wins. Name flags are cleared, so
    /// loaded names count as typed until renamed.
    /// </summary>
    internal void Betolt()
    {
        sablonok.Clear();
        mentettSablonok.Clear();
        automatikusNevek.Clear();
        var gyujtemeny = tarolo.Betolt() ?? new CimkeSablonGyujtemeny();
        mentettMeretek = gyujtemeny.CimkeMeretek ?? new List<CimkeMeret>();
        toroltMeretek = gyujtemeny.ToroltCimkeMeretek ?? new List<CimkeMeret>();
        MintatermekSajatVonalkod = gyujtemeny.MintatermekSajatVonalkod;
        foreach (var sablon in gyujtemeny.Sablonok ?? new List<CimkeSablon>())
        {
            if (sablon is null)
            {
                continue;
            }
            sablonok[sablon.Azonosito] = Masolat(sablon);
            mentettSablonok[sablon.Azonosito] = Masolat(sablon);
        }
        KivalasztottSablon = sablonok.Values.FirstOrDefault();
        KivalasztottObjektum = null;
        UjraRenderel();
    }

    /// <summary>
    /// With regi only, deletes a size; with uj only, adds or undeletes one; with both, replaces
    /// one. Deleting built-in 30x15 removes nothing from the custom list but adds it to the deleted
    /// list, so it is saved and then hidden. Passing 30x15 later takes it off the deleted list
    /// without adding it to the custom list, because it is built in.
    /// </summary>
    internal void ModositCimkemeretListat(CimkeMeret? regi, CimkeMeret? uj)
    {
        // Azonos méretnél nincs törlés-visszavonás és új tárolórekord sem.
        if (AzonosMeret(regi, uj))
        {
            return;
        }
        if (uj is not null)
        {
            // The result is discarded. Any exception from building the raster stops the method
            // before the store is touched.
            CimkeRaszterSzabalyok.Keszit(uj, 600);
        }
        var gyujtemeny = BetoltMenteshez();
        var meretek = (gyujtemeny.CimkeMeretek ?? new List<CimkeMeret>()).ToList();
        var torlottek = gyujtemeny.ToroltCimkeMeretek ?? new List<CimkeMeret>();
        var torlottLista = torlottek.ToList();
        var valtozott = false;
        if (regi is not null)
        {
            // Removes every equal entry, so duplicates in the stored list vanish together.
            valtozott = meretek.RemoveAll(meret => AzonosMeret(meret, regi)) > 0;
            if (!torlottLista.Any(meret => AzonosMeret(meret, regi)))
            {
                torlottLista.Add(regi);
                valtozott = true;
            }
        }
        if (uj is not null)
        {
            // Törlés-visszavonásnál a torlottek-ból is ki kell venni.
            valtozott |= torlottLista.RemoveAll(meret => AzonosMeret(meret, uj)) > 0;
            // Csak valódi új méret kerül be a listába.
            if (!AlapMeretek.Concat(meretek).Any(meret => AzonosMeret(meret, uj)))
            {
                meretek.Add(uj);
                valtozott = true;
            }
        }
        // Nothing is written when the call leaves both lists unchanged, for example re-adding a
        // custom size that already exists.
        if (!valtozott)
        {
            return;
        }
        gyujtemeny.CimkeMeretek = meretek;
        gyujtemeny.ToroltCimkeMeretek = torlottLista;
        tarolo.Ment(gyujtemeny);
        // The cached lists change only after the store write returns, so a failing save leaves
        // ElerhetoMeretek as it was.
        mentettMeretek = meretek;
        toroltMeretek = torlottLista;
    }

    /// <summary>
    /// Two nulls count as equal through lifted comparison, which makes
    /// ModositCimkemeretListat(null, null) return at once.
    /// </summary>
    private static bool AzonosMeret(CimkeMeret? a, CimkeMeret? b) =>
        a?.SzelessegMm == b?.SzelessegMm && a?.MagassagMm == b?.MagassagMm;

    /// <summary>
    /// Copies the size so the caller's instance is never aliased. The name is generated against the
    /// existing templates and marked automatic. The new template is selected even when it is not
    /// added to the list, but KivalasztSablont cannot select it again later, since that only
    /// searches sablonok.
    /// </summary>
    internal CimkeSablon UjSablon(CimkeMeret meret, bool listahozAd = true)
    {
        ArgumentNullException.ThrowIfNull(meret);
        var cimkeMeret = new CimkeMeret { SzelessegMm = meret.SzelessegMm, MagassagMm = meret.MagassagMm };
        var sablon = new CimkeSablon
        {
            CimkeMeret = cimkeMeret,
            Nev = CimkeSablonNevKezelo.AutomatikusNev(cimkeMeret, sablonok.Values),
            ReferenciaRaszterOsztalyDpi = 200,
            KanonikusRaszter = CimkeRaszterSzabalyok.Keszit(cimkeMeret, 200)
        };
        automatikusNevek.Add(sablon.Azonosito);
        if (listahozAd)
        {
            sablonok.Add(sablon.Azonosito, sablon);
        }
        KivalasztottSablon = sablon;
        KivalasztottObjektum = null;
        UjraRenderel();
        return sablon;
    }

    /// <summary>
    /// Throws for unknown identifiers instead of leaving the selection unchanged. Any object
    /// selection is cleared because it belonged to the previous template.
    /// </summary>
    internal void KivalasztSablont(Guid azonosito)
    {
        if (!sablonok.TryGetValue(azonosito, out var sablon))
        {
            throw new ArgumentException("Ismeretlen címkesablon.", nameof(azonosito));
        }
        KivalasztottSablon = sablon;
        KivalasztottObjektum = null;
        UjraRenderel();
    }

    internal CimkeSablon UjBeallitoCimke(CimkeMeret meret)
    {
        // Beállító címke nem épül a sablonlistába és csak ideiglenes példány.
        return UjSablon(meret, false);
    }

    /// <summary>
    /// A blank part switches the template back to a generated name, passing its own identifier to
    /// the name builder. Any other text makes the name user-defined. Unlike other edits, no
    /// re-render follows, since only the name changes.
    /// </summary>
    internal void FrissitNevreszt(string? nevresz)
    {
        var sablon = KotelezoSablon();
        if (string.IsNullOrWhiteSpace(nevresz))
        {
            automatikusNevek.Add(sablon.Azonosito);
        }
        else
        {
            automatikusNevek.Remove(sablon.Azonosito);
        }
        sablon.Nev = string.IsNullOrWhiteSpace(nevresz)
            ? CimkeSablonNevKezelo.AutomatikusNev(sablon.CimkeMeret, sablonok.Values, sablon.Azonosito)
            : CimkeSablonNevKezelo.Keszit(sablon.CimkeMeret, nevresz);
    }

    /// <summary>
    /// The name part is read from the old name before the size changes. This lets a user-defined
    /// part survive into the name built for the new size.
    /// </summary>
    internal void ValtCimkeMeretet(CimkeMeret meret)
    {
        ArgumentNullException.ThrowIfNull(meret);
        var sablon = KotelezoSablon();
        var nevresz = CimkeSablonNevKezelo.Nevresz(sablon.Nev);
        sablon.CimkeMeret = new CimkeMeret { SzelessegMm = meret.SzelessegMm, MagassagMm = meret.MagassagMm };
        // A meglévő referenciaosztályon számolunk újra.
        sablon.KanonikusRaszter = CimkeRaszterSzabalyok.Keszit(
            sablon.CimkeMeret, sablon.ReferenciaRaszterOsztalyDpi);
        // Mentett névnek nem ágyazódik a régi méret; az automatikus név követi az új méretet.
        sablon.Nev = !KivalasztottSablonMentett && automatikusNevek.Contains(sablon.Azonosito)
            ? CimkeSablonNevKezelo.AutomatikusNev(sablon.CimkeMeret, sablonok.Values, sablon.Azonosito)
            : CimkeSablonNevKezelo.Keszit(sablon.CimkeMeret, nevresz);
        UjraRenderel();
    }

    /// <summary>
    /// Returning early on an unchanged class avoids re-deriving positions and picking up rounding.
    /// </summary>
    internal void ValtReferenciaRaszterOsztalyt(int raszterOsztalyDpi)
    {
        var sablon = KotelezoSablon();
        if (sablon.ReferenciaRaszterOsztalyDpi == raszterOsztalyDpi)
        {
            return;
        }
        // The derived plan must list objects in the same order and count as the template, because
        // positions are copied back by index.
        var uj = CimkeSablonSzarmaztato.Szarmaztat(
            sablon, raszterOsztalyDpi, true);
        for (var i = 0; i < sablon.Objektumok.Count; i++)
        {
            var szerkesztett = sablon.Objektumok[i];
            var kesz = uj.Objektumok[i];
            szerkesztett.X = kesz.X;
            szerkesztett.Y = kesz.Y;
            szerkesztett.Width = kesz.Width;
            szerkesztett.Height = kesz.Height;
            if (szerkesztett is CimkeVonalkodObjektum v1
                && kesz is CimkeRenderVonalkodObjektum v2)
            {
                // Only the module width is carried over for barcodes. Other type-specific settings
                // keep their edited values.
                v1.PxPerModule = v2.PxPerModule;
            }
        }
        sablon.ReferenciaRaszterOsztalyDpi = raszterOsztalyDpi;
        // The raster is rebuilt from the derived plan, not recomputed from the size, so the
        // template matches the positions just copied.
        sablon.KanonikusRaszter = new CimkeRaszterGeometria
        {
            RaszterOsztalyDpi = raszterOsztalyDpi,
            TeljesSzelessegPont = uj.TeljesSzelessegPont,
            TeljesMagassagPont = uj.TeljesMagassagPont,
            BiztonsagosTeglalap = new CimkeTeglalap(
                uj.BiztonsagosTeglalap.X, uj.BiztonsagosTeglalap.Y,
                uj.BiztonsagosTeglalap.Width, uj.BiztonsagosTeglalap.Height)
        };
        UjraRenderel();
    }

    internal void ValtElrendezest(CimkeElrendezes elrendezes)
    {
        var sablon = KotelezoSablon();
        if (sablon.Elrendezes == elrendezes)
        {
            return;
        }
        sablon.Elrendezes = elrendezes;
        UjraRenderel();
    }

    /// <summary>
    /// Maps a template object to its counterpart in the current render plan by list position. It
    /// returns null outside the banded layout, before any plan exists, or for a foreign object.
    /// </summary>
    internal CimkeRenderObjektum? SavosObjektum(CimkeObjektum objektum)
    {
        if (KivalasztottSablon?.Elrendezes != CimkeElrendezes.Savos
            || AktualisRenderTerv is null)
        {
            return null;
        }
        var index = KivalasztottSablon.Objektumok.IndexOf(objektum);
        return index >= 0 ? AktualisRenderTerv.Objektumok[index] : null;
    }

    /// <summary>
    /// Null clears the selection without needing a selected template. Any other object must belong
    /// to the selected template.
    /// </summary>
    internal void KivalasztObjektumot(CimkeObjektum? objektum)
    {
        if (objektum is not null && !KotelezoSablon().Objektumok.Contains(objektum))
        {
            throw new ArgumentException("Az objektum nem a kiválasztott sablon része.", nameof(objektum));
        }
        KivalasztottObjektum = objektum;
    }

    /// <summary>
    /// Spans the full safe-area width and is at most 30 units tall, never below 1. For a 100x20
    /// safe area it becomes 100x20.
    /// </summary>
    internal CimkeSzovegObjektum HozzaadSzoveget()
    {
        var terulet = KotelezoSablon().KanonikusRaszter.BiztonsagosTeglalap;
        var objektum = new CimkeSzovegObjektum
        {
            X = 0,
            Y = 0,
            Width = Math.Max(1, terulet.Width),
            Height = Math.Max(1, Math.Min(30, terulet.Height)),
            Igazitas = CimkeIgazitas.Kozep,
            Adatforras = CimkeAdatforras.TermekNev
        };
        return Hozzaad(objektum);
    }

    /// <summary>
    /// Sits at the bottom of the safe area. For a 200x120 area: width min(110, 200) = 110, height
    /// 40, Y = 120 - 40 = 80.
    /// </summary>
    internal CimkeVonalkodObjektum HozzaadVonalkodot()
    {
        var terulet = KotelezoSablon().KanonikusRaszter.BiztonsagosTeglalap;
        var szelesseg = Math.Min(110, terulet.Width);
        var objektum = new CimkeVonalkodObjektum
        {
            X = 0,
            Y = Math.Max(0, terulet.Height - Math.Min(40, terulet.Height)),
            Width = Math.Max(1, szelesseg),
            Height = Math.Max(1, Math.Min(40, terulet.Height)),
            PxPerModule = 1
        };
        return Hozzaad(objektum);
    }

    /// <summary>
    /// Vertically centred for a 30-unit block. With a safe height of 100, Y = 100 / 2 - 15 = 35, so
    /// it spans 35–65. The result is clamped at 0 for short labels.
    /// </summary>
    internal CimkeArBlokkObjektum HozzaadArBlokkot()
    {
        var terulet = KotelezoSablon().KanonikusRaszter.BiztonsagosTeglalap;
        var objektum = new CimkeArBlokkObjektum
        {
            X = 0,
            Y = Math.Max(0, terulet.Height / 2 - 15),
            Width = Math.Max(1, terulet.Width),
            Height = Math.Max(1, Math.Min(30, terulet.Height)),
            Igazitas = CimkeIgazitas.Kozep,
            ArFormatum = CimkeArFormatum.Ar
        };
        return Hozzaad(objektum);
    }

    /// <summary>
    /// Does nothing when no object is selected. Otherwise the selection is cleared, because the
    /// removed object no longer belongs to the template.
    /// </summary>
    internal void EltavolitKivalasztottObjektumot()
    {
        if (KivalasztottObjektum is null)
        {
            return;
        }
        KotelezoSablon().Objektumok.Remove(KivalasztottObjektum);
        KivalasztottObjektum = null;
        UjraRenderel();
    }

    /// <summary>
    /// The callback mutates the selected object in place. The re-render afterwards refreshes
    /// validation against the change.
    /// </summary>
    internal void FrissitKivalasztottObjektumot(Action<CimkeObjektum> frissites)
    {
        ArgumentNullException.ThrowIfNull(frissites);
        var objektum = KivalasztottObjektum
            ?? throw new InvalidOperationException("Nincs kijelölt címkeobjektum.");
        frissites(objektum);
        UjraRenderel();
    }

    internal void FrissitElonezetet(CimkeTermekAdatok ujTermek)
    {
        termek = ujTermek;
        UjraRenderel();
    }

    internal void FrissitElonezetet()
    {
        UjraRenderel();
    }

    /// <summary>
    /// The raster is recomputed from the printer profile and driver area at the template's own
    /// reference class. The template instance and driver horizontal DPI are kept for later
    /// quiet-zone bounds.
    /// </summary>
    internal void FrissitNyomtatoTeruletet(
        CimkeNyomtatoProfil profil,
        CimkeDriverTerulet driver)
    {
        var sablon = KotelezoSablon();
        var raszter = CimkeRaszterSzabalyok.NyomtatoSzerint(
            sablon.CimkeMeret, sablon.ReferenciaRaszterOsztalyDpi, profil, driver);
        teruletProfil = profil;
        teruletSablon = sablon;
        teruletDpiX = driver.DpiX;
        sablon.KanonikusRaszter = raszter;
        UjraRenderel();
    }

    internal void FrissitKivalasztottGeometriat(CimkeTeglalap teglalap)
    {
        ArgumentNullException.ThrowIfNull(teglalap);
        var objektum = KivalasztottObjektum
            ?? throw new InvalidOperationException("Nincs kijelölt címkeobjektum.");
        objektum.X = teglalap.X;
        objektum.Y = teglalap.Y;
        objektum.Width = teglalap.Width;
        objektum.Height = teglalap.Height;
        UjraRenderel();
    }

    /// <summary>
    /// Snaps the requested width to a whole number of modules while keeping the opposite edge
    /// fixed. Dragging the left handle keeps the right edge. With a module length of 60 and a
    /// requested width of 200, 200 / 60 rounds to 3, so width 180 and X = right edge - 180.
    /// PxPerModule becomes that count.
    /// </summary>
    internal void FrissitKivalasztottVonalkodGeometriat(CimkeTeglalap kertTeglalap, bool balOldali)
    {
        ArgumentNullException.ThrowIfNull(kertTeglalap);
        if (KivalasztottObjektum is not CimkeVonalkodObjektum objektum)
        {
            throw new InvalidOperationException("A kijelölt objektum nem vonalkód.");
        }
        var rogzitettSzel = balOldali ? objektum.X + objektum.Width : objektum.X;
        // Runs in restore mode, so a barcode whose fixed edge already breaks the bound can still
        // be resized from the minimum of 1.
        var (modulhossz, moduldMin, moduldMax) = VonalkodMerethatar(rogzitettSzel, balOldali, true);
        var moduld = Math.Clamp(
            decimal.ToInt32(decimal.Round(
                (decimal)kertTeglalap.Width / modulhossz, 0, MidpointRounding.AwayFromZero)),
            moduldMin,
            moduldMax);
        var szelesseg = checked(modulhossz * moduld);
        objektum.X = balOldali ? rogzitettSzel - szelesseg : rogzitettSzel;
        objektum.Y = kertTeglalap.Y;
        objektum.Width = szelesseg;
        objektum.Height = kertTeglalap.Height;
        objektum.PxPerModule = moduld;
        UjraRenderel();
    }

    /// <summary>
    /// Lists every width allowed from the current fixed edge, one per module count. Module length
    /// 50 with a range of 2–4 gives 100, 150, 200. It throws when the barcode cannot fit, and is
    /// empty when no barcode is selected.
    /// </summary>
    internal IReadOnlyList<int> VonalkodMeretlepcsok(bool balOldali)
    {
        if (KivalasztottObjektum is not CimkeVonalkodObjektum objektum)
        {
            return Array.Empty<int>();
        }
        var rogzitettSzel = balOldali ? objektum.X + objektum.Width : objektum.X;
        var (modulhossz, min, max) = VonalkodMerethatar(rogzitettSzel, balOldali, false);
        return Enumerable.Range(min, max - min + 1)
            .Select(dot => checked(modulhossz * dot))
            .ToArray();
    }

    /// <summary>
    /// Returns the left and right limits, in reference-class units, that a barcode must stay
    /// inside. Without a recorded printer context for this exact template instance, the limit is
    /// the full safe width. Otherwise bounds computed at the profile class are converted back, left
    /// rounded up and right rounded down so both move inward. With bounds 25 and 500 at 300 and a
    /// reference class of 200: ceil(16.67) = 17 and floor(333.33) = 333.
    /// </summary>
    internal (int Bal, int JobbAlapbol) VonalkodSzerkesztesiHatar()
    {
        var sablon = KotelezoSablon();
        var terulet = sablon.KanonikusRaszter.BiztonsagosTeglalap;
        if (!ReferenceEquals(teruletSablon, sablon) || teruletProfil is null)
        {
            return (0, terulet.Width);
        }
        var profilDpi = teruletProfil.RaszterOsztalyDpi;
        var skalaSzelesseg = CimkeSablonSzarmaztato.SkalaTeglalap(
            terulet, sablon.ReferenciaRaszterOsztalyDpi, profilDpi).Width;
        var (bal, jobbFuggoleges) = CimkeQuietZoneHatar.Szamol(
            teruletProfil, sablon.CimkeMeret, skalaSzelesseg, teruletDpiX);
        return (
            (int)decimal.Ceiling((decimal)bal * sablon.ReferenciaRaszterOsztalyDpi
                                 / profilDpi),
            (int)decimal.Floor((decimal)jobbFuggoleges * sablon.ReferenciaRaszterOsztalyDpi
                               / profilDpi));
    }

    /// <summary>
    /// Returns the module length and the allowed range of module counts for a barcode grown away
    /// from rogzitettSzel. The upper count is limited by the distance to the safe-area edge and
    /// then by the distance to the quiet-zone bound. The lower count is at least 1, and higher when
    /// the fixed edge already lies outside the safe area.
    /// </summary>
    private (int Modulhossz, int ModuldMin, int ModuldMax) VonalkodMerethatar(
        int rogzitettSzel, bool balOldali, bool helyreallitas = false)
    {
        if (termek is null)
        {
            throw new InvalidOperationException("A vonalkód méretezéséhez mintatermék szükséges.");
        }
        var modulhossz = CimkeCode128C.Kodol(termek.SajatVonalkod).TeljesModulhossz;
        var terulet = KotelezoSablon().KanonikusRaszter.BiztonsagosTeglalap;
        var maxDot = (balOldali ? rogzitettSzel : terulet.Width - rogzitettSzel)
                     / (modulhossz - 10);
        var (hatarBal, hatarJobb) = VonalkodSzerkesztesiHatar();
        // True when the fixed edge already lies beyond the bound on the side the barcode grows
        // toward.
        var tuljarnaJobbra = balOldali ? rogzitettSzel > hatarJobb : rogzitettSzel < hatarBal;
        var biztonsagosTav = balOldali
            ? rogzitettSzel - hatarBal
            : hatarJobb - rogzitettSzel;
        maxDot = Math.Min(maxDot, biztonsagosTav / modulhossz);
        var minDot = Math.Max(
            1,
            (int)decimal.Ceiling((decimal)(balOldali
                ? checked(rogzitettSzel - terulet.Width)
                : checked(0 - rogzitettSzel)) / 10m));
        if (tuljarnaJobbra && helyreallitas)
        {
            minDot = 1;
        }
        // Outside restore mode such a fixed edge fails at once. In both modes an empty range
        // fails.
        if ((tuljarnaJobbra && !helyreallitas) || maxDot < minDot)
        {
            throw new InvalidOperationException(
                "A vonalkód nem fér el a biztonságos területen.");
        }
        return (modulhossz, minDot, maxDot);
    }

    /// <summary>
    /// Ordinal comparison skips the store write when nothing changed. The cached value updates only
    /// after the write returns.
    /// </summary>
    internal void MentMintatermeket(string sajatVonalkod)
    {
        if (string.Equals(MintatermekSajatVonalkod, sajatVonalkod, StringComparison.Ordinal))
        {
            return;
        }
        var gyujtemeny = BetoltMenteshez();
        gyujtemeny.MintatermekSajatVonalkod = sajatVonalkod;
        tarolo.Ment(gyujtemeny);
        MintatermekSajatVonalkod = sajatVonalkod;
    }

    internal void Ment()
    {
        EllenorizNemUres();
        var gyujtemeny = BetoltMenteshez();
        // Looks up the fresh stored copy, not the baseline, so a template deleted from the store
        // in the meantime is noticed.
        var tarolt = gyujtemeny.Sablonok.Find(s => s.Azonosito == KivalasztottSablon!.Azonosito);
        if (tarolt is null && KivalasztottSablonMentett)
        {
            throw new InvalidOperationException(
                "A meglévő sablon már nem található. Mentsd újként.");
        }
        // Kötött sablon a tárolt példányon ellenőrzött, semmiképpen nem a szerkesztett állapotból.
        if (tarolt is not null && SablonKotottLekerdezes?.Invoke(tarolt.Azonosito) == true
            && !CimkeSablonFelulirasiSzabaly.CsakElrendezesEsBetuformazas(
                tarolt, KivalasztottSablon!))
        {
            throw new InvalidOperationException(
                "Termékhez kötött sablonon csak mozgatás, átméretezés és betűformázás írható felül. " +
                "A tartalom változását mentsd újként.");
        }
        // A separate copy is stored so later edits to the working instance do not reach the
        // written collection.
        var mentett = Masolat(KivalasztottSablon!);
        if (tarolt is not null)
        {
            gyujtemeny.Sablonok[gyujtemeny.Sablonok.IndexOf(tarolt)] = mentett;
        }
        else
        {
            gyujtemeny.Sablonok.Add(mentett);
        }
        tarolo.Ment(gyujtemeny);
        KivalasztottSablon!.Nev = mentett.Nev;
        // The working instance stays selected and editable. Only the baseline gets a fresh deep
        // copy of what was written.
        sablonok[mentett.Azonosito] = KivalasztottSablon;
        mentettSablonok[mentett.Azonosito] = Masolat(mentett);
    }

    /// <summary>
    /// Stores the edited state under a new identifier and selects it. The source template goes back
    /// to its stored state, or is dropped if it was never stored. A generated name is used when the
    /// source was automatic, its name is taken in the store, or it is blank.
    /// </summary>
    internal CimkeSablon MentUjkent()
    {
        EllenorizNemUres();
        var gyujtemeny = BetoltMenteshez();
        var szerkesztett = KivalasztottSablon!;
        var uj = Masolat(szerkesztett);
        uj.Azonosito = Guid.NewGuid();
        var nevresz = CimkeSablonNevKezelo.Nevresz(uj.Nev);
        var foglaltNev = gyujtemeny.Sablonok.Any(s => s.Nev == uj.Nev);
        var automatikusNev = automatikusNevek.Contains(szerkesztett.Azonosito)
                             || foglaltNev
                             || string.IsNullOrWhiteSpace(uj.Nev);
        uj.Nev = automatikusNev
            ? CimkeSablonNevKezelo.AutomatikusNev(uj.CimkeMeret, gyujtemeny.Sablonok)
            : CimkeSablonNevKezelo.Keszit(uj.CimkeMeret, nevresz);
        gyujtemeny.Sablonok.Add(uj);
        tarolo.Ment(gyujtemeny);
        if (automatikusNev)
        {
            automatikusNevek.Add(uj.Azonosito);
        }
        automatikusNevek.Remove(szerkesztett.Azonosito);
        // The position is taken before copying, because the copy creates new object instances and
        // the selection must be re-pointed by index.
        var objektumIndex = szerkesztett.Objektumok.IndexOf(KivalasztottObjektum!);
        // Ha a szerkesztett volt tárolt, visszaállítjuk a tárolt példányt.
        var tarolt = gyujtemeny.Sablonok.Find(s => s.Azonosito == szerkesztett.Azonosito);
        if (tarolt is not null)
        {
            sablonok[tarolt.Azonosito] = Masolat(tarolt);
            mentettSablonok[tarolt.Azonosito] = Masolat(tarolt);
        }
        else
        {
            sablonok.Remove(szerkesztett.Azonosito);
        }
        KivalasztottSablon = Masolat(uj);
        KivalasztottObjektum = objektumIndex >= 0
            ? KivalasztottSablon.Objektumok[objektumIndex]
            : null;
        sablonok[uj.Azonosito] = KivalasztottSablon;
        mentettSablonok[uj.Azonosito] = Masolat(uj);
        UjraRenderel();
        return KivalasztottSablon;
    }

    /// <summary>
    /// Both save paths rely on this to guarantee a selected template for their null-forgiving uses.
    /// </summary>
    private void EllenorizNemUres()
    {
        if (KivalasztottSablon is null || KivalasztottSablon.Objektumok.Count == 0)
        {
            throw new InvalidOperationException("Üres címke nem menthető.");
        }
    }

    /// <summary>
    /// Deep copy by JSON round-trip. Only what System.Text.Json serializes with default options
    /// survives.
    /// </summary>
    private static CimkeSablon Masolat(CimkeSablon sablon)
    {
        var json = JsonSerializer.Serialize(sablon);
        return JsonSerializer.Deserialize<CimkeSablon>(json)!;
    }

    /// <summary>
    /// Returns a private copy of the stored collection, so changes made before Ment do not reach
    /// the instance the store handed out.
    /// </summary>
    private CimkeSablonGyujtemeny BetoltMenteshez()
    {
        var gyujtemeny = tarolo.Betolt() ?? new CimkeSablonGyujtemeny();
        var json = JsonSerializer.Serialize(gyujtemeny);
        return JsonSerializer.Deserialize<CimkeSablonGyujtemeny>(json)!;
    }

    /// <summary>
    /// Unlike the preview, the plan is derived at the printer profile's raster class. Rendering
    /// errors at that class stop the print with the first message. The integer comes straight from
    /// the printer output.
    /// </summary>
    internal int Nyomtat(CimkeNyomtatoProfil profil)
    {
        if (!Nyomtathato)
        {
            throw new InvalidOperationException("A címkesablon hibái miatt nem nyomtatható.");
        }
        if (profil?.Aktiv != true || string.IsNullOrWhiteSpace(profil.WindowsNyomtatoNev))
        {
            throw new InvalidOperationException("Nincs aktív címkenyomtató-profil.");
        }
        var terv = CimkeSablonSzarmaztato.Szarmaztat(
            KivalasztottSablon!, profil.RaszterOsztalyDpi, false);
        var render = renderelo.Keszit(terv, termek);
        if (render.Hibak.Count > 0)
        {
            throw new InvalidOperationException(render.Hibak[0].Uzenet);
        }
        return nyomtato.Nyomtat(profil, KivalasztottSablon!.CimkeMeret, render.Kep);
    }

    /// <summary>
    /// All results are reset first, so a failure or a missing product or template leaves nothing
    /// printable.
    /// </summary>
    private void UjraRenderel()
    {
        validaciosHibak.Clear();
        AktualisRenderEredmeny = null;
        AktualisRenderTerv = null;
        if (KivalasztottSablon is null || termek is null)
        {
            return;
        }
        validaciosHibak.AddRange(CimkeSzerkesztesKezelo.EllenorizObjektumKorlatozasokat(
            KivalasztottSablon));
        // Safe-area and quiet-zone checks are skipped for the banded layout, whose positions come
        // from the derived plan instead.
        if (KivalasztottSablon.KanonikusRaszter?.BiztonsagosTeglalap is { } terulet
            && KivalasztottSablon.Objektumok is not null
            && KivalasztottSablon.Elrendezes != CimkeElrendezes.Savos)
        {
            foreach (var objektum in KivalasztottSablon.Objektumok)
            {
                if (CimkeSablonSzarmaztato.KilogABiztonsagosTeruletrol(objektum, terulet))
                {
                    validaciosHibak.Add("A címkeobjektum kilóg a biztonságos területről.");
                }
                if (objektum is CimkeVonalkodObjektum)
                {
                    try
                    {
                        var (hatarBal, hatarJobb) = VonalkodSzerkesztesiHatar();
                        if (objektum.X < hatarBal
                            || (long)objektum.X + objektum.Width > hatarJobb)
                        {
                            validaciosHibak.Add(
                                "A vonalkód quiet zone-ja kilóg a címkéről.");
                        }
                    }
                    catch (Exception exception) when (
                        exception is InvalidOperationException
                        or ArgumentException
                        or OverflowException)
                    {
                        validaciosHibak.Add(exception.Message);
                    }
                }
            }
        }
        try
        {
            // The preview uses the reference class. If derivation throws, the plan and result stay
            // null and the message becomes a validation error.
            var terv = CimkeSablonSzarmaztato.Szarmaztat(
                KivalasztottSablon,
                KivalasztottSablon.ReferenciaRaszterOsztalyDpi,
                false);
            AktualisRenderTerv = terv;
            AktualisRenderEredmeny = renderelo.Keszit(terv, termek);
            validaciosHibak.AddRange(AktualisRenderEredmeny.Hibak.Select(x => x.Uzenet));
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or ArgumentException
            or OverflowException)
        {
            validaciosHibak.Add(exception.Message);
        }
    }

    /// <summary>
    /// Central guard for every operation that needs a selected template.
    /// </summary>
    private CimkeSablon KotelezoSablon()
    {
        return KivalasztottSablon ?? throw new InvalidOperationException("Nincs kiválasztott címkesablon.");
    }

    /// <summary>
    /// Adds, selects and re-renders, returning the same instance typed as passed so callers can
    /// keep editing it.
    /// </summary>
    private T Hozzaad<T>(T objektum) where T : CimkeObjektum
    {
        KotelezoSablon().Objektumok.Add(objektum);
        KivalasztottObjektum = objektum;
        UjraRenderel();
        return objektum;
    }
}
