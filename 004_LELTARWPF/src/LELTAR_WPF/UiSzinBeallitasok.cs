/*
 * Holds a colour profile made of a contract version, a HibaszovegHatterVerzio flag and a list of
 * colour groups, and brings any saved profile into the current shape. Eredeti builds the default
 * profile, and Masolat builds a copy whose groups are copied one by one. TryEllenorizEsNormalizal
 * first upgrades older contract versions through a fixed chain of migration steps that add, merge,
 * copy or remove groups. It then checks each group against the built-in default list, fills blank
 * colours from it, normalizes them and puts the groups into default order.
 * LetrehozEredetiCsoportokat is the one reference for accepted keys, display names and fallback
 * colours.
 */
namespace LELTAR_WPF;

/// <summary>
/// A vizuális felület egyetlen, tisztán tipált szerződése.
/// </summary>
internal sealed class UiSzinBeallitasok
{
    /// <summary>
    /// TryEllenorizEsNormalizal writes this value on success, refuses saved profiles above it and
    /// migrates those below it.
    /// </summary>
    internal const int AktualisSzerzodesVerzio = 6;

    public int SzerzodesVerzio { get; set; }
    /// <summary>
    /// Kept apart from the contract version: a value below 1 makes MigralHibaszovegHatteret
    /// overwrite the AlapHatter of the "Hiba" group with the default once, and then raise the flag
    /// to 1.
    /// </summary>
    public int HibaszovegHatterVerzio { get; set; }
    /// <summary>JSON-kulcs: Csoportok. C#-típusa kötelezően List.</summary>
    public List<UiSzinCsoportBeallitas> Csoportok { get; set; } = LetrehozEredetiCsoportokat();

    /// <summary>
    /// Only the two versions are set here; the groups come from the Csoportok initializer, so a
    /// default profile holds all 15 default groups and passes validation without migration.
    /// </summary>
    internal static UiSzinBeallitasok Eredeti()
        => new()
        {
            SzerzodesVerzio = AktualisSzerzodesVerzio,
            HibaszovegHatterVerzio = 1
        };

    /// <summary>
    /// Each group goes through its own Masolat, so edits on the copy do not reach this profile's
    /// group objects; a null list stays null and null entries stay null.
    /// </summary>
    internal UiSzinBeallitasok Masolat()
        => new()
        {
            SzerzodesVerzio = SzerzodesVerzio,
            HibaszovegHatterVerzio = HibaszovegHatterVerzio,
            Csoportok = Csoportok?.Select(csoport => csoport?.Masolat()).ToList()!
        };

    /// <summary>
    /// Works in place: migrations and normalization change this object before a later check can
    /// fail, so on false the profile may already be partly altered. On true, each default group
    /// occurs exactly once, in default order, with normalized colours, and SzerzodesVerzio equals
    /// the current version.
    /// </summary>
    internal bool TryEllenorizEsNormalizal(out string hiba)
    {
        // A fresh default list is built on each call, so migrations can copy from it and
        // validation can compare against it without sharing group objects with the profile.
        var eredetiek = LetrehozEredetiCsoportokat();
        // Version 5 is handled as version 4 with the Hiba flag already raised: the below-current
        // steps run, the steps gated on versions 2 and 4 return early, and
        // MigralHibaszovegHatteret leaves "Hiba" alone.
        if (SzerzodesVerzio == 5)
        {
            SzerzodesVerzio = 4;
            HibaszovegHatterVerzio = 1;
        }
        // Newer profiles are refused before any group is touched.
        if (SzerzodesVerzio > AktualisSzerzodesVerzio)
        {
            hiba = $"A mentett színprofil verziója {SzerzodesVerzio}, ez a program legfeljebb {AktualisSzerzodesVerzio}-os verziót támogat. A fájl újabb programmal készült; " +
                "a megtartásához használd a program frissebb változatát.";
            return false;
        }
        if (Csoportok == null)
        {
            hiba = "A felületi színcsoportok hiányoznak.";
            return false;
        }
        // Order matters here. MigralSzerkesztoSzerzodest creates CimSav, InformacioFelulet and
        // FigyelmeztetesFelulet; the next step merges the latter two into Informacio and
        // Figyelmeztetes and removes all three. MigralJeloloNegyzetCsoportot reads ValasztoGomb.
        // Versions 0 and 1 run every step, versions 2 and 3 skip those gated on 2, and version 4
        // also skips the VeszelyesGomb step.
        if (SzerzodesVerzio < AktualisSzerzodesVerzio)
        {
            MigralRegiTablaCsoportokat();
            MigralJeloloNegyzetCsoportot(eredetiek);
            MigralSzerkesztoSzerzodest(eredetiek);
            MigralEgyszerusitettFeluletiSzerzodest(eredetiek);
            MigralVeszelyesGombCsoportot(eredetiek);
            // The removed keys are absent from the default list, so leaving them would make the
            // known-key check below fail.
            EltavolitKikotetlenRegiCsoportokat();
            // Fad is added only below the current version; a current-version profile without Fad
            // fails the missing-group check.
            HozzaadHaHianyzik("Fad", null, eredetiek);
        }

        // Runs on every call and must come before MigralNavKategoriaGombSzineit, which uses First
        // and would throw if the group were missing.
        HozzaadHaHianyzik("NavKategoriaGomb", null, eredetiek);
        MigralNavKategoriaGombSzineit(eredetiek);
        MigralHibaszovegHatteret(eredetiek);

        // Only default keys are accepted, compared ordinally, so a key that differs only in letter
        // case counts as unknown.
        var ismertek = new HashSet<string>(eredetiek.Select(csoport => csoport.Kulcs), StringComparer.Ordinal);
        var szereplok = new HashSet<string>(StringComparer.Ordinal);
        foreach (var csoport in Csoportok)
        {
            // A null entry, a blank key and a key outside the default list all fail here.
            if (csoport == null || string.IsNullOrWhiteSpace(csoport.Kulcs) || !ismertek.Contains(csoport.Kulcs))
            {
                hiba = "Ismeretlen felületi színcsoport szerepel a beállításban.";
                return false;
            }
            if (!szereplok.Add(csoport.Kulcs))
            {
                hiba = $"A(z) {csoport.Nev} felületi színcsoport többször szerepel.";
                return false;
            }
            // Single cannot throw here, since the key was just found among the default keys, which
            // are distinct.
            var eredeti = eredetiek.Single(elem => elem.Kulcs == csoport.Kulcs);
            // The display name is always taken from the default group, whatever the saved entry
            // held.
            csoport.Nev = eredeti.Nev;
            // Only the fields the catalog lists for this key are checked; a blank saved value is
            // replaced by the default value and is then normalized like any saved value.
            foreach (var mezo in UiSzinCsoportKatalogus.Mezok(csoport.Kulcs))
            {
                var ertek = csoport.SzinErtek(mezo.Kulcs);
                if (string.IsNullOrWhiteSpace(ertek))
                    ertek = eredeti.SzinErtek(mezo.Kulcs);
                // The error message names the group and the lower-cased field name; the first
                // invalid colour stops the whole validation.
                if (!TryNormalizal(ertek, $"{csoport.Nev} – {mezo.Nev.ToLowerInvariant()}", out var normalizalt, out hiba))
                    return false;
                csoport.SzinErtekBeallit(mezo.Kulcs, normalizalt);
            }
            // Runs after the listed fields are normalized, so it only changes the listed fields
            // that are still blank and the unlisted ones.
            FeltoltNemLathatoKompatibilitasiMezok(csoport, eredeti);
        }
        // Every counted key is known and unique, so equal counts mean each default group occurs
        // exactly once.
        if (szereplok.Count != eredetiek.Count)
        {
            hiba = "Egy vagy több kötelező felületi színcsoport hiányzik.";
            return false;
        }

        // Rebuilds the list in default order; Single finds exactly one match for each key after
        // the checks above.
        Csoportok = eredetiek.Select(eredeti => Csoportok.Single(csoport => csoport.Kulcs == eredeti.Kulcs)).ToList();
        SzerzodesVerzio = AktualisSzerzodesVerzio;
        hiba = "";
        return true;
    }

    /// <summary>
    /// Relies on the HozzaadHaHianyzik call before it. When the saved AlapHatter equals the
    /// default, ignoring letter case, nothing changes; otherwise an AlapSzoveg or AlapKeret equal
    /// to "#FFD6FF00" is reset to the default, and any other value is kept.
    /// </summary>
    private void MigralNavKategoriaGombSzineit(IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        var felhasznalo = Csoportok.First(c => c?.Kulcs == "NavKategoriaGomb");
        var alap = eredetiek.Single(c => c.Kulcs == "NavKategoriaGomb");
        if (string.Equals(felhasznalo.AlapHatter, alap.AlapHatter, StringComparison.OrdinalIgnoreCase))
            return;

        if (string.Equals(felhasznalo.AlapSzoveg, "#FFD6FF00", StringComparison.OrdinalIgnoreCase))
            felhasznalo.AlapSzoveg = alap.AlapSzoveg;
        if (string.Equals(felhasznalo.AlapKeret, "#FFD6FF00", StringComparison.OrdinalIgnoreCase))
            felhasznalo.AlapKeret = alap.AlapKeret;
    }

    /// <summary>
    /// One-off: once the flag is 1, later calls return at once, so a later user change to the Hiba
    /// AlapHatter is kept.
    /// </summary>
    private void MigralHibaszovegHatteret(IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        if (HibaszovegHatterVerzio >= 1)
            return;
        // A profile without "Hiba" is tolerated here and the flag is still raised; the missing
        // group then fails the count check.
        var felhasznalo = Csoportok.FirstOrDefault(x => x?.Kulcs == "Hiba");
        if (felhasznalo != null)
            felhasznalo.AlapHatter = eredetiek.Single(x => x.Kulcs == "Hiba").AlapHatter;
        HibaszovegHatterVerzio = 1;
    }

    /// <summary>
    /// A korábbi TablaSor és TablaFejlec csoportokra nem maradhat halott felhasználói beállítás.
    /// Az új <c>ListaElem</c> a korábbi TablaSor csoport értékeit kapja meg.
    /// </summary>
    private void MigralRegiTablaCsoportokat()
    {
        var forras = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, "TablaSor", StringComparison.Ordinal));
        // The TablaSor values go into a new ListaElem only when none exists yet; an existing
        // ListaElem keeps its own values.
        if (forras != null && !Csoportok.Any(csoport => string.Equals(csoport?.Kulcs, "ListaElem", StringComparison.Ordinal)))
        {
            var listaElem = forras.Masolat();
            listaElem.Kulcs = "ListaElem";
            listaElem.Nev = "Listaelemek";
            Csoportok.Add(listaElem);
        }
        // Both old keys are removed whether or not a copy was made.
        Csoportok.RemoveAll(csoport =>
            string.Equals(csoport?.Kulcs, "TablaSor", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "TablaFejlec", StringComparison.Ordinal));
    }

    /// <summary>
    /// Adds the default VeszelyesGomb only below version 4 and only when it is missing; a saved
    /// entry is left as it is.
    /// </summary>
    private void MigralVeszelyesGombCsoportot(IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        if (SzerzodesVerzio >= 4 || Csoportok.Any(csoport => string.Equals(csoport?.Kulcs, "VeszelyesGomb", StringComparison.Ordinal)))
            return;
        Csoportok.Add(eredetiek.Single(csoport => csoport.Kulcs == "VeszelyesGomb").Masolat());
    }

    private void MigralJeloloNegyzetCsoportot(IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        // Only below version 2 and only when JeloloNegyzet is missing: the default copy takes
        // AlapSzoveg from ValasztoGomb when that value is not blank, and the other fields stay at
        // their defaults.
        if (SzerzodesVerzio >= 2 || Csoportok.Any(csoport => string.Equals(csoport?.Kulcs, "JeloloNegyzet", StringComparison.Ordinal)))
            return;
        var uj = eredetiek.Single(csoport => csoport.Kulcs == "JeloloNegyzet").Masolat();
        var valasztogomb = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, "ValasztoGomb", StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(valasztogomb?.AlapSzoveg))
            uj.AlapSzoveg = valasztogomb.AlapSzoveg;
        Csoportok.Add(uj);
    }

    /// <summary>
    /// A 2-es szerződésverzió előtti cím-, információs és figyelmeztető csoportokból
    /// létrehozza a régi CimSav, InformacioFelulet és FigyelmeztetesFelulet csoportokat.
    /// </summary>
    private void MigralSzerkesztoSzerzodest(IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        if (SzerzodesVerzio >= 2)
            return;
        var regiCim = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, "Cim", StringComparison.Ordinal));
        var informacio = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, "Informacio", StringComparison.Ordinal));
        var figyelmeztetes = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, "Figyelmeztetes", StringComparison.Ordinal));

        // When a source group is missing, the lambdas set null values, which OsszevonFeluletet
        // treats as nothing to merge.
        HozzaadRegiCsoportHaHianyzik("CimSav", uj =>
        {
            uj.AlapSzoveg = regiCim?.ErosSzoveg;
            uj.AlapHatter = regiCim?.ErosHatter;
        });
        HozzaadRegiCsoportHaHianyzik("InformacioFelulet", uj =>
        {
            uj.AlapHatter = informacio?.AlapHatter;
            uj.AlapKeret = informacio?.AlapKeret;
        });
        HozzaadRegiCsoportHaHianyzik("FigyelmeztetesFelulet", uj =>
        {
            uj.AlapHatter = figyelmeztetes?.AlapHatter;
            uj.AlapKeret = figyelmeztetes?.AlapKeret;
        });
    }

    /// <summary>
    /// An existing group with the key is left untouched; a new one gets the key as its Nev and only
    /// the values that feltolt sets.
    /// </summary>
    private void HozzaadRegiCsoportHaHianyzik(string kulcs, Action<UiSzinCsoportBeallitas> feltolt)
    {
        if (Csoportok.Any(csoport => string.Equals(csoport?.Kulcs, kulcs, StringComparison.Ordinal)))
            return;
        var uj = new UiSzinCsoportBeallitas { Kulcs = kulcs, Nev = kulcs };
        feltolt?.Invoke(uj);
        Csoportok.Add(uj);
    }

    /// <summary>
    /// A 2-es szerződésverzió előtti külön felületi csoportokat összevonja.
    /// Az általános felületszöveg színéből szerzi a panelek szövegszínét,
    /// a régi felületek háttere és kerete az információs és figyelmeztető csoportba kerül.
    /// </summary>
    private void MigralEgyszerusitettFeluletiSzerzodest(IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        if (SzerzodesVerzio >= 2)
            return;
        var altalanos = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, "Altalanos", StringComparison.Ordinal));
        var panel = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, "Panel", StringComparison.Ordinal));
        // Panel takes the AlapSzoveg of Altalanos only when both groups exist and that value is
        // not blank.
        if (panel != null && !string.IsNullOrWhiteSpace(altalanos?.AlapSzoveg))
            panel.AlapSzoveg = altalanos.AlapSzoveg;
        OsszevonFeluletet("Informacio", "InformacioFelulet", eredetiek);
        OsszevonFeluletet("Figyelmeztetes", "FigyelmeztetesFelulet", eredetiek);
        // CimSav is removed here as well, so the values copied into it by the previous step are
        // not carried further.
        Csoportok.RemoveAll(csoport =>
            string.Equals(csoport?.Kulcs, "Altalanos", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "CimSav", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "InformacioFelulet", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "FigyelmeztetesFelulet", StringComparison.Ordinal));
    }

    /// <summary>
    /// Creates the target from its default when it is missing, then lets non-blank AlapHatter and
    /// AlapKeret values of the old group override it. Example: Informacio with AlapHatter A and
    /// InformacioFelulet with AlapHatter B ends with B; a blank value in the old group leaves A.
    /// </summary>
    private void OsszevonFeluletet(string celKulcs, string regiFeluletKulcs, IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        var cel = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, celKulcs, StringComparison.Ordinal));
        var regi = Csoportok.FirstOrDefault(csoport => string.Equals(csoport?.Kulcs, regiFeluletKulcs, StringComparison.Ordinal));
        if (cel == null)
        {
            cel = eredetiek.Single(csoport => csoport.Kulcs == celKulcs).Masolat();
            Csoportok.Add(cel);
        }
        if (!string.IsNullOrWhiteSpace(regi?.AlapHatter))
            cel.AlapHatter = regi.AlapHatter;
        if (!string.IsNullOrWhiteSpace(regi?.AlapKeret))
            cel.AlapKeret = regi.AlapKeret;
    }

    /// <summary>
    /// Adds a default copy only when the key is missing. After the optional migral callback, any
    /// catalog-listed field it left blank is refilled from the default, so the added group has no
    /// blank listed colour.
    /// </summary>
    private void HozzaadHaHianyzik(string kulcs, Action<UiSzinCsoportBeallitas>? migral, IReadOnlyList<UiSzinCsoportBeallitas> eredetiek)
    {
        if (Csoportok.Any(csoport => string.Equals(csoport?.Kulcs, kulcs, StringComparison.Ordinal)))
            return;
        var uj = eredetiek.Single(csoport => csoport.Kulcs == kulcs).Masolat();
        migral?.Invoke(uj);
        var eredeti = eredetiek.Single(csoport => csoport.Kulcs == kulcs);
        foreach (var mezo in UiSzinCsoportKatalogus.Mezok(kulcs))
            if (string.IsNullOrWhiteSpace(uj.SzinErtek(mezo.Kulcs)))
                uj.SzinErtekBeallit(mezo.Kulcs, eredeti.SzinErtek(mezo.Kulcs));
        Csoportok.Add(uj);
    }

    /// <summary>
    /// A korábbi szabad csoportnevekre nem maradhat halott, szerkeszthetetlen adat mentve.
    /// </summary>
    private void EltavolitKikotetlenRegiCsoportokat()
    {
        Csoportok.RemoveAll(csoport =>
            string.Equals(csoport?.Kulcs, "LezarasGomb", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "Ablak", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "Cim", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "Altalanos", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "CimSav", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "InformacioFelulet", StringComparison.Ordinal) ||
            string.Equals(csoport?.Kulcs, "FigyelmeztetesFelulet", StringComparison.Ordinal));
    }

    /// <summary>
    /// Six fixed fields are handled: any the catalog does not list for this group is reset to the
    /// default on every run, and a listed one only when it is blank.
    /// </summary>
    private static void FeltoltNemLathatoKompatibilitasiMezok(UiSzinCsoportBeallitas csoport, UiSzinCsoportBeallitas eredeti)
    {
        var latott = new HashSet<string>(UiSzinCsoportKatalogus.Mezok(csoport.Kulcs).Select(mezo => mezo.Kulcs), StringComparer.Ordinal);
        foreach (var kulcs in new[] { "AlapSzoveg", "AlapHatter", "AlapKeret", "ErosSzoveg", "ErosHatter", "ErosKeret" })
            if (!latott.Contains(kulcs) || string.IsNullOrWhiteSpace(csoport.SzinErtek(kulcs)))
                csoport.SzinErtekBeallit(kulcs, eredeti.SzinErtek(kulcs));
    }

    /// <summary>
    /// Wraps the shared colour check in this class's message format; the normalized value is
    /// whatever TryNormalizalSzin returns.
    /// </summary>
    private static bool TryNormalizal(string? ertek, string mezoNev, out string normalizalt, out string hiba)
    {
        if (!LeltarDataGridStilusBeallitasok.TryNormalizalSzin(ertek, out normalizalt))
        {
            hiba = $"{mezoNev}: #RRGGBB vagy #AARRGGBB formátumú szín szükséges.";
            return false;
        }
        hiba = "";
        return true;
    }

    /// <summary>
    /// The list order is the order a validated profile ends up in, and each call returns new
    /// objects. The six colour arguments go, in order, to AlapSzoveg, AlapHatter, AlapKeret,
    /// ErosSzoveg, ErosHatter and ErosKeret.
    /// </summary>
    private static List<UiSzinCsoportBeallitas> LetrehozEredetiCsoportokat()
        => new()
        {
            Csoport("Panel", "Panelek", "#FF3E3A32", "#E8FDFCF8", "#806F5A2A", "#FFFFFFFF", "#FF59665B", "#FF59665B"),
            Csoport("ElsodlegesGomb", "Ablakgombok", "#FF26313A", "#EAFDFCF8", "#A0398447", "#FFFFFFFF", "#FF398447", "#FF285B37"),
            Csoport("MasodlagosGomb", "Sima gombok", "#FF24303A", "#E8FDFCF8", "#A06C6C6C", "#FFFFFFFF", "#FF4F7594", "#FF2F6FAF"),
            Csoport("ValasztoGomb", "Választógombok", "#FFF3F1E8", "#FF343A36", "#A06C6C6C", "#FFFFFFFF", "#FF59665B", "#FF4F7594"),
            Csoport("NavKategoriaGomb", "Kijelölt NAV-kategóriagomb", "#FF3300FF", "#00000000", "#FF3300FF", "#FF3300FF", "#00000000", "#FF3300FF"),
            Csoport("VeszelyesGomb", "Bizonylattörlő gombok", "#FF7A1C1C", "#E8FDFCF8", "#A09B1C1C", "#FFFFFFFF", "#FF9B1C1C", "#FF6E1414"),
            Csoport("JeloloNegyzet", "Jelölőnégyzetek", "#FFF3F1E8", "#00000000", "#00000000", "#FFFFFFFF", "#00000000", "#00000000"),
            Csoport("BeviteliMezo", "Beviteli mezők", "#FF20252A", "#FFFFFFFF", "#FF9EA8B2", "#FFFFFFFF", "#FF184F7A", "#FF174F7A"),
            Csoport("SorSzerkesztoMezo", "Sor- és cellaszerkesztő mezők", "#FF20252A", "#FFFFFFFF", "#FF4F7594", "#FFFFFFFF", "#FF184F7A", "#FF174F7A"),
            Csoport("ListaElem", "Listaelemek", "#FF20252A", "#FFFFFFFF", "#FFD5DAE0", "#FFFFFFFF", "#FF174F7A", "#FF174F7A"),
            Csoport("Informacio", "Információs felület", "#FF3E3A32", "#00000000", "#806F5A2A", "#FFFFFFFF", "#00000000", "#00000000"),
            Csoport("Figyelmeztetes", "Figyelmeztető felület", "#FF7A3F00", "#00000000", "#FFC58B28", "#FF2F2100", "#00000000", "#00000000"),
            Csoport("Fad", "FAD jelzés", "#FF7A3F00", "#FFFFE2A6", "#FFC58B28", "#FF7A3F00", "#FFFFE2A6", "#FFC58B28"),
            Csoport("Hiba", "Hibaszöveg", "#FF9B1C1C", "#FFFFE8E8", "#00000000", "#FFFFFFFF", "#00000000", "#00000000"),
            Csoport("Siker", "Sikeres állapot szövege", "#FF234B2B", "#00000000", "#00000000", "#FFFFFFFF", "#00000000", "#00000000")
        };

    /// <summary>
    /// Maps positional arguments onto the properties, so a swapped argument in the default list
    /// silently lands in the wrong field.
    /// </summary>
    private static UiSzinCsoportBeallitas Csoport(
        string kulcs,
        string nev,
        string alapSzoveg,
        string alapHatter,
        string alapKeret,
        string erosSzoveg,
        string erosHatter,
        string erosKeret)
        => new()
        {
            Kulcs = kulcs,
            Nev = nev,
            AlapSzoveg = alapSzoveg,
            AlapHatter = alapHatter,
            AlapKeret = alapKeret,
            ErosSzoveg = erosSzoveg,
            ErosHatter = erosHatter,
            ErosKeret = erosKeret
        };
}
