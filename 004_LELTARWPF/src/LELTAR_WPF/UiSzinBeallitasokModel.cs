/*
 * Model for the editable colours of UI style groups. UiSzinCsoportKatalogus maps a group key to
 * the colour fields that the group exposes. UiSzinCsoportBeallitas stores six colour strings,
 * serialized under Normal* and Kijelolt* JSON names, and lazily wraps the fields listed for its
 * Kulcs in UiSzinMezoBeallitas objects. These wrappers hold no value of their own and read and
 * write through the group. Every real change in the group raises notifications for the changed
 * property, for the matching wrapper's Ertek, and for all six preview properties. The preview
 * properties return transparent for fields the group does not have.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace LELTAR_WPF
{
    /// <summary>
    /// Kulcs must equal the name of one of the six colour properties of UiSzinCsoportBeallitas,
    /// because the field lookups match on that name.
    /// </summary>
    internal sealed class UiSzinMezoDefinicio
    {
        internal UiSzinMezoDefinicio(string kulcs, string nev)
        {
            Kulcs = kulcs;
            Nev = nev;
        }

        internal string Kulcs { get; }
        internal string Nev { get; }
    }

    /// <summary>
    /// A felületi stíluscsoportok szerkeszthető színmezői csoportkulcs szerint.
    /// </summary>
    internal static class UiSzinCsoportKatalogus
    {
        /// <summary>
        /// Shared list instances that Mezok returns directly. Eros fields reuse the display names
        /// of the Alap fields and are told apart only by their key.
        /// </summary>
        private static readonly IReadOnlyList<UiSzinMezoDefinicio> CsakAlapSzoveg = Lista(
            Mezo("AlapSzoveg", "Szöveg"));
        private static readonly IReadOnlyList<UiSzinMezoDefinicio> SzovegEsHatter = Lista(
            Mezo("AlapSzoveg", "Szöveg"), Mezo("AlapHatter", "Háttér"));
        private static readonly IReadOnlyList<UiSzinMezoDefinicio> SzovegEsKeret = Lista(
            Mezo("AlapSzoveg", "Szöveg"), Mezo("AlapKeret", "Keret"));
        private static readonly IReadOnlyList<UiSzinMezoDefinicio> Felulet = Lista(
            Mezo("AlapSzoveg", "Szöveg"), Mezo("AlapHatter", "Háttér"), Mezo("AlapKeret", "Keret"));
        private static readonly IReadOnlyList<UiSzinMezoDefinicio> InteraktivFelulet = Lista(
            Mezo("AlapSzoveg", "Szöveg"), Mezo("AlapHatter", "Háttér"), Mezo("AlapKeret", "Keret"),
            Mezo("ErosSzoveg", "Szöveg"), Mezo("ErosHatter", "Háttér"), Mezo("ErosKeret", "Keret"));

        /// <summary>
        /// Unknown keys, including null, get an empty list. Such a group has no wrappers,
        /// VanErosAllapot is false, and every preview is transparent.
        /// </summary>
        internal static IReadOnlyList<UiSzinMezoDefinicio> Mezok(string csoportKulcs)
        {
            switch (csoportKulcs)
            {
                case "Hiba":
                case "SorSzerkesztoMezo":
                    return SzovegEsHatter;
                case "Siker":
                    return CsakAlapSzoveg;
                case "Panel":
                case "Informacio":
                case "Figyelmeztetes":
                case "Fad":
                    return Felulet;
                case "NavKategoriaGomb":
                    return SzovegEsKeret;
                case "JeloloNegyzet":
                    return CsakAlapSzoveg;
                case "ElsodlegesGomb":
                case "MasodlagosGomb":
                case "VeszelyesGomb":
                case "ValasztoGomb":
                case "BeviteliMezo":
                case "ListaElem":
                    return InteraktivFelulet;
                default:
                    return Array.Empty<UiSzinMezoDefinicio>();
            }
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, and a null field key never matches.
        /// </summary>
        internal static bool ErvenyesMezoKulcs(string csoportKulcs, string? mezoKulcs)
        {
            return Mezok(csoportKulcs).Any(mezo => string.Equals(mezo.Kulcs, mezoKulcs, StringComparison.Ordinal));
        }

        /// <summary>
        /// A group counts as interactive when it has any Eros field, which here means only groups
        /// mapped to InteraktivFelulet.
        /// </summary>
        internal static bool Interaktiv(string csoportKulcs)
        {
            return Mezok(csoportKulcs).Any(mezo => mezo.Kulcs.StartsWith("Eros", StringComparison.Ordinal));
        }

        private static UiSzinMezoDefinicio Mezo(string kulcs, string nev)
        {
            return new UiSzinMezoDefinicio(kulcs, nev);
        }

        private static IReadOnlyList<UiSzinMezoDefinicio> Lista(params UiSzinMezoDefinicio[] mezok)
        {
            return mezok;
        }
    }

    /// <summary>
    /// Editable view of one colour field. The value lives in the group, and the group calls
    /// ErtekValtozott after changing the matching property.
    /// </summary>
    internal sealed class UiSzinMezoBeallitas : INotifyPropertyChanged
    {
        private readonly UiSzinCsoportBeallitas csoport;

        internal UiSzinMezoBeallitas(UiSzinCsoportBeallitas csoport, UiSzinMezoDefinicio definicio)
        {
            this.csoport = csoport;
            Kulcs = definicio.Kulcs;
            Nev = definicio.Nev;
        }

        public string Kulcs { get; }
        public string Nev { get; }
        public UiSzinCsoportBeallitas Csoport => csoport;
        /// <summary>
        /// With a key outside the six known fields, reading gives null and writing does nothing.
        /// </summary>
        public string Ertek
        {
            get => csoport.SzinErtek(Kulcs);
            set => csoport.SzinErtekBeallit(Kulcs, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        internal void ErtekValtozott() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ertek)));
    }

    /// <summary>
    /// Egy stíluscsoport alap- és kiemelt állapotú színei. A JSON-nevek a korábbi
    /// Normal/Kijelolt elnevezést követik.
    /// </summary>
    internal sealed class UiSzinCsoportBeallitas : INotifyPropertyChanged
    {
        private string alapSzoveg;
        private string alapHatter;
        private string alapKeret;
        private string erosSzoveg;
        private string erosHatter;
        private string erosKeret;
        /// <summary>
        /// Built once from Kulcs on first access to Mezok and then kept. A later change of Kulcs
        /// does not rebuild it, while VanErosAllapot and the preview properties query the catalog
        /// again on every read.
        /// </summary>
        private List<UiSzinMezoBeallitas>? mezok;

        /// <summary>
        /// Kulcs and Nev raise no change notification.
        /// </summary>
        public string Kulcs { get; set; }
        public string Nev { get; set; }

        /// <summary>
        /// The JSON name differs from the property name; the serialized form uses Normal for Alap
        /// and Kijelolt for Eros.
        /// </summary>
        [JsonPropertyName("NormalSzoveg")]
        public string AlapSzoveg
        {
            get => alapSzoveg;
            set => Beallit(ref alapSzoveg, value);
        }

        [JsonPropertyName("NormalHatter")]
        public string AlapHatter
        {
            get => alapHatter;
            set => Beallit(ref alapHatter, value);
        }

        [JsonPropertyName("NormalKeret")]
        public string AlapKeret
        {
            get => alapKeret;
            set => Beallit(ref alapKeret, value);
        }

        [JsonPropertyName("KijeloltSzoveg")]
        public string ErosSzoveg
        {
            get => erosSzoveg;
            set => Beallit(ref erosSzoveg, value);
        }

        [JsonPropertyName("KijeloltHatter")]
        public string ErosHatter
        {
            get => erosHatter;
            set => Beallit(ref erosHatter, value);
        }

        [JsonPropertyName("KijeloltKeret")]
        public string ErosKeret
        {
            get => erosKeret;
            set => Beallit(ref erosKeret, value);
        }

        [JsonIgnore]
        public IReadOnlyList<UiSzinMezoBeallitas> Mezok
            => mezok ??= UiSzinCsoportKatalogus.Mezok(Kulcs).Select(definicio => new UiSzinMezoBeallitas(this, definicio)).ToList();

        [JsonIgnore]
        public bool VanErosAllapot
            => UiSzinCsoportKatalogus.Mezok(Kulcs).Any(mezo => mezo.Kulcs.StartsWith("Eros", StringComparison.Ordinal));

        [JsonIgnore]
        public IReadOnlyList<UiSzinMezoBeallitas> AlapMezok =>
            Mezok.Where(mezo => !mezo.Kulcs.StartsWith("Eros", StringComparison.Ordinal)).ToList();

        [JsonIgnore]
        public IReadOnlyList<UiSzinMezoBeallitas> ErosMezok =>
            Mezok.Where(mezo => mezo.Kulcs.StartsWith("Eros", StringComparison.Ordinal)).ToList();

        [JsonIgnore]
        public string AlapEloNezetSzoveg => VanMezo("AlapSzoveg") ? AlapSzoveg : "#00000000";

        [JsonIgnore]
        public string AlapEloNezetHatter => VanMezo("AlapHatter") ? AlapHatter : "#00000000";

        [JsonIgnore]
        public string AlapEloNezetKeret => VanMezo("AlapKeret") ? AlapKeret : "#00000000";

        [JsonIgnore]
        public string ErosEloNezetSzoveg => VanMezo("ErosSzoveg") ? ErosSzoveg : "#00000000";

        [JsonIgnore]
        public string ErosEloNezetHatter => VanMezo("ErosHatter") ? ErosHatter : "#00000000";

        [JsonIgnore]
        public string ErosEloNezetKeret => VanMezo("ErosKeret") ? ErosKeret : "#00000000";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Copies the key, the name and the six colours, but not the cached wrappers or any
        /// handlers; the copy builds its own wrappers when they are first needed.
        /// </summary>
        internal UiSzinCsoportBeallitas Masolat() => new UiSzinCsoportBeallitas
        {
            Kulcs = Kulcs,
            Nev = Nev,
            AlapSzoveg = AlapSzoveg,
            AlapHatter = AlapHatter,
            AlapKeret = AlapKeret,
            ErosSzoveg = ErosSzoveg,
            ErosHatter = ErosHatter,
            ErosKeret = ErosKeret
        };

        internal string SzinErtek(string? mezoKulcs)
        {
            switch (mezoKulcs)
            {
                case "AlapSzoveg": return AlapSzoveg;
                case "AlapHatter": return AlapHatter;
                case "AlapKeret": return AlapKeret;
                case "ErosSzoveg": return ErosSzoveg;
                case "ErosHatter": return ErosHatter;
                case "ErosKeret": return ErosKeret;
                // Unknown or null keys return null despite the non-nullable return type.
                default: return null!;
            }
        }

        private bool VanMezo(string mezoKulcs)
        {
            return UiSzinCsoportKatalogus.Mezok(Kulcs)
                .Any(mezo => string.Equals(mezo.Kulcs, mezoKulcs, StringComparison.Ordinal));
        }

        /// <summary>
        /// Unknown or null keys are ignored without any error.
        /// </summary>
        internal void SzinErtekBeallit(string? mezoKulcs, string ertek)
        {
            switch (mezoKulcs)
            {
                case "AlapSzoveg": AlapSzoveg = ertek; break;
                case "AlapHatter": AlapHatter = ertek; break;
                case "AlapKeret": AlapKeret = ertek; break;
                case "ErosSzoveg": ErosSzoveg = ertek; break;
                case "ErosHatter": ErosHatter = ertek; break;
                case "ErosKeret": ErosKeret = ertek; break;
            }
        }

        /// <summary>
        /// An ordinally equal value returns early, so setting a colour to its current value raises
        /// nothing. Example: setting AlapHatter to the value it already holds triggers no event,
        /// while a new value raises eight notifications in the order below.
        /// </summary>
        private void Beallit(ref string mezo, string ertek, [CallerMemberName] string? tulajdonsagNev = null)
        {
            if (string.Equals(mezo, ertek, StringComparison.Ordinal))
                return;

            mezo = ertek;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(tulajdonsagNev));
            // CallerMemberName passes the property name, such as "AlapHatter", and that name
            // equals the wrapper's Kulcs, so the wrapper lookup works.
            ErtesitSzinMezot(tulajdonsagNev);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlapEloNezetSzoveg)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlapEloNezetHatter)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlapEloNezetKeret)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErosEloNezetSzoveg)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErosEloNezetHatter)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErosEloNezetKeret)));
        }

        private void ErtesitSzinMezot(string? tulajdonsagNev)
        {
            // If the wrappers have never been created, no one is bound to them, so there is
            // nothing to notify.
            if (mezok == null)
                return;

            mezok.FirstOrDefault(mezo => string.Equals(mezo.Kulcs, tulajdonsagNev, StringComparison.Ordinal))
                ?.ErtekValtozott();
        }
    }
}
