/*
 * Holds the persisted printer settings and manages the list of CimkeNyomtatoProfil entries inside
 * them. NyomtatoBeallitasok stores printer names, the profiles and the id of the active profile.
 * CimkeNyomtatoProfilKezelo adds, activates, looks up, updates and removes profiles, keeping
 * CimkeNyomtato, AktivCimkeNyomtatoProfilAzonosito and each profile's Aktiv flag consistent. Most
 * of its methods replace a null profile list with an empty one before using it. Javasol builds an
 * unsaved profile from measured DPI, which Hozzaad adds or AtallitNyomtatot copies onto an
 * existing profile.
 */
using System.Collections.Generic;
using System;

namespace LELTAR_WPF
{
    internal sealed class NyomtatoBeallitasok
    {
        public int BeallitasVerzio { get; set; }
        public string SzallitolevelNyomtato { get; set; } = "";
        public string SzamlaNyomtato { get; set; } = "";
        public string BlokkNyomtato { get; set; } = "";
        public string CimkeNyomtato { get; set; } = "";
        public List<CimkeKalibracio> CimkeKalibraciok { get; set; } = new List<CimkeKalibracio>();
        /// <summary>
        /// Unlike the other lists, this one has no initializer, so it is null until assigned.
        /// </summary>
        public List<string> CimkeNyomtatoHozzarendelesek { get; set; }
        public List<CimkeNyomtatoProfil> CimkeNyomtatoProfilok { get; set; } = new List<CimkeNyomtatoProfil>();
        /// <summary>
        /// AktivProfil checks this id before it looks at the Aktiv flags. Eltavolit clears it when
        /// the profile it names is removed.
        /// </summary>
        public Guid? AktivCimkeNyomtatoProfilAzonosito { get; set; }
    }

    internal sealed class CimkeNyomtatoProfil
    {
        /// <summary>
        /// Every new instance gets a fresh id unless the value is overwritten after construction.
        /// </summary>
        public Guid Azonosito { get; set; } = Guid.NewGuid();
        public string WindowsNyomtatoNev { get; set; } = "";
        public int RaszterOsztalyDpi { get; set; }
        public int TenylegesDpiX { get; set; }
        public int TenylegesDpiY { get; set; }
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public int BalBehuzas { get; set; }
        public int FelsoBehuzas { get; set; }
        public int JobbBehuzas { get; set; }
        public int AlsoBehuzas { get; set; }
        public decimal? BalUresHelyMm { get; set; }
        public decimal? JobbUresHelyMm { get; set; }
        public decimal? FelsoUresHelyMm { get; set; }
        public decimal? AlsoUresHelyMm { get; set; }
        public bool Aktiv { get; set; }
    }

    internal static class CimkeNyomtatoProfilKezelo
    {
        internal static CimkeNyomtatoProfil? Javasol(string windowsNyomtatoNev, int tenylegesDpiX, int tenylegesDpiY)
        {
            // No profile is suggested when AjanlottOsztaly yields no class for the DPI pair. A
            // null printer name is stored as an empty string.
            var osztaly = CimkeRaszterSzabalyok.AjanlottOsztaly(tenylegesDpiX, tenylegesDpiY);
            return osztaly == null ? null : new CimkeNyomtatoProfil
            {
                WindowsNyomtatoNev = windowsNyomtatoNev ?? "",
                RaszterOsztalyDpi = osztaly.Value,
                TenylegesDpiX = tenylegesDpiX,
                TenylegesDpiY = tenylegesDpiY
            };
        }

        internal static void Hozzaad(NyomtatoBeallitasok beallitasok, CimkeNyomtatoProfil profil)
        {
            // Validation runs before the add, so a rejected profile never enters the list.
            Ellenoriz(beallitasok, profil);
            beallitasok.CimkeNyomtatoProfilok.Add(profil);
        }

        internal static void Aktival(NyomtatoBeallitasok beallitasok, Guid azonosito)
        {
            if (beallitasok == null) throw new ArgumentNullException(nameof(beallitasok));
            beallitasok.CimkeNyomtatoProfilok ??= new List<CimkeNyomtatoProfil>();
            var megvan = false;
            foreach (var profil in beallitasok.CimkeNyomtatoProfilok)
            {
                // Every profile's flag is overwritten, so a previously active profile is switched
                // off. With an unknown id, all flags are already cleared when the exception is
                // thrown, while the stored id and CimkeNyomtato keep their old values.
                profil.Aktiv = profil.Azonosito == azonosito;
                megvan |= profil.Aktiv;
            }
            if (!megvan) throw new ArgumentException("Ismeretlen címkenyomtató-profil.", nameof(azonosito));
            beallitasok.AktivCimkeNyomtatoProfilAzonosito = azonosito;
            // CimkeNyomtato is set to the Windows printer name of the chosen profile.
            beallitasok.CimkeNyomtato = beallitasok.CimkeNyomtatoProfilok.Find(profil => profil.Azonosito == azonosito)?.WindowsNyomtatoNev ?? "";
        }

        internal static CimkeNyomtatoProfil? AktivProfil(NyomtatoBeallitasok beallitasok)
        {
            if (beallitasok == null) throw new ArgumentNullException(nameof(beallitasok));
            beallitasok.CimkeNyomtatoProfilok ??= new List<CimkeNyomtatoProfil>();
            // A blank CimkeNyomtato matches any profile. Otherwise the names are compared
            // case-insensitively, so a profile for a different printer than the selected one is
            // never returned.
            bool NevEgyezik(CimkeNyomtatoProfil profil) => string.IsNullOrWhiteSpace(beallitasok.CimkeNyomtato)
                || string.Equals(profil.WindowsNyomtatoNev, beallitasok.CimkeNyomtato, StringComparison.OrdinalIgnoreCase);
            bool AzonosEgyezik(CimkeNyomtatoProfil profil) => beallitasok.AktivCimkeNyomtatoProfilAzonosito is Guid azonosito
                && profil.Azonosito == azonosito && NevEgyezik(profil);
            bool MegnevezesEgyezik(CimkeNyomtatoProfil profil) => profil.Aktiv && NevEgyezik(profil);
            // The stored id is tried first. If it names no profile, or that profile's printer no
            // longer matches, the first profile flagged Aktiv with a matching name is used, and
            // null if there is none. For example, if id A is stored but CimkeNyomtato names
            // another printer, A is skipped.
            if (beallitasok.AktivCimkeNyomtatoProfilAzonosito is Guid)
            {
                var aktiv = beallitasok.CimkeNyomtatoProfilok.Find(AzonosEgyezik);
                if (aktiv != null) return aktiv;
            }
            return beallitasok.CimkeNyomtatoProfilok.Find(MegnevezesEgyezik);
        }

        internal static void FrissitOffsetet(NyomtatoBeallitasok beallitasok, Guid azonosito, int offsetX, int offsetY)
        {
            // Keres throws for an unknown id before any offset is written.
            var profil = Keres(beallitasok, azonosito);
            profil.OffsetX = offsetX;
            profil.OffsetY = offsetY;
        }

        internal static void Eltavolit(NyomtatoBeallitasok beallitasok, Guid azonosito)
        {
            if (beallitasok == null) throw new ArgumentNullException(nameof(beallitasok));
            beallitasok.CimkeNyomtatoProfilok ??= new List<CimkeNyomtatoProfil>();
            // Removing the active profile clears the stored id but leaves CimkeNyomtato unchanged.
            beallitasok.CimkeNyomtatoProfilok.RemoveAll(p => p.Azonosito == azonosito);
            if (beallitasok.AktivCimkeNyomtatoProfilAzonosito == azonosito)
                beallitasok.AktivCimkeNyomtatoProfilAzonosito = null;
        }

        internal static void AtallitNyomtatot(
            NyomtatoBeallitasok beallitasok,
            CimkeNyomtatoProfil profil,
            CimkeNyomtatoProfil javaslat,
            IEnumerable<CimkeKalibracio> kalibraciok)
        {
            if (beallitasok == null) throw new ArgumentNullException(nameof(beallitasok));
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            if (javaslat == null) throw new ArgumentNullException(nameof(javaslat));
            // Contains uses default equality, which for this class means the same instance, so
            // profil must be the object held in the list.
            if (!beallitasok.CimkeNyomtatoProfilok.Contains(profil))
                throw new ArgumentException("Ismeretlen címkenyomtató-profil.", nameof(profil));
            // No other profile may already use the new printer name. The profile itself is
            // excluded, so suggesting its own printer again is allowed.
            if (beallitasok.CimkeNyomtatoProfilok.Any(x => !ReferenceEquals(x, profil)
                && string.Equals(x.WindowsNyomtatoNev, javaslat.WindowsNyomtatoNev, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Ehhez a Windows-nyomtatóhoz már tartozik profil.", nameof(javaslat));
            // Offsets, insets and margins are reset only when the printer name actually changes
            // (compared case-insensitively). AlkalmazRegiKalibraciot is then applied with
            // kalibraciok. A DPI-only update keeps the existing values.
            var nyomtatoValtozott = !string.Equals(
                profil.WindowsNyomtatoNev,
                javaslat.WindowsNyomtatoNev,
                StringComparison.OrdinalIgnoreCase);
            profil.WindowsNyomtatoNev = javaslat.WindowsNyomtatoNev;
            profil.RaszterOsztalyDpi = javaslat.RaszterOsztalyDpi;
            profil.TenylegesDpiX = javaslat.TenylegesDpiX;
            profil.TenylegesDpiY = javaslat.TenylegesDpiY;
            if (nyomtatoValtozott)
            {
                profil.OffsetX = 0;
                profil.OffsetY = 0;
                profil.BalBehuzas = profil.FelsoBehuzas = profil.JobbBehuzas = profil.AlsoBehuzas = 0;
                profil.BalUresHelyMm = profil.JobbUresHelyMm = profil.FelsoUresHelyMm = profil.AlsoUresHelyMm = null;
                NyomtatoBeallitasMigracioKezelo.AlkalmazRegiKalibraciot(profil, kalibraciok);
            }
            // Activating the profile again updates CimkeNyomtato to the new printer name.
            if (profil.Aktiv || beallitasok.AktivCimkeNyomtatoProfilAzonosito == profil.Azonosito)
                Aktival(beallitasok, profil.Azonosito);
        }

        private static CimkeNyomtatoProfil Keres(NyomtatoBeallitasok beallitasok, Guid azonosito)
        {
            if (beallitasok == null) throw new ArgumentNullException(nameof(beallitasok));
            beallitasok.CimkeNyomtatoProfilok ??= new List<CimkeNyomtatoProfil>();
            return beallitasok.CimkeNyomtatoProfilok.Find(p => p.Azonosito == azonosito)
                ?? throw new ArgumentException("Ismeretlen címkenyomtató-profil.", nameof(azonosito));
        }

        private static void Ellenoriz(NyomtatoBeallitasok beallitasok, CimkeNyomtatoProfil profil)
        {
            if (beallitasok == null) throw new ArgumentNullException(nameof(beallitasok));
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            beallitasok.CimkeNyomtatoProfilok ??= new List<CimkeNyomtatoProfil>();
            // Rejects a duplicate id, a blank printer name, and a printer name already used by
            // another profile (compared case-insensitively).
            if (beallitasok.CimkeNyomtatoProfilok.Exists(p => p.Azonosito == profil.Azonosito))
                throw new ArgumentException("A címkenyomtató-profil már létezik.", nameof(profil));
            if (string.IsNullOrWhiteSpace(profil.WindowsNyomtatoNev))
                throw new ArgumentException("A címkenyomtató neve kötelező.", nameof(profil));
            if (beallitasok.CimkeNyomtatoProfilok.Exists(p => string.Equals(
                p.WindowsNyomtatoNev, profil.WindowsNyomtatoNev, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Ehhez a Windows-nyomtatóhoz már tartozik profil.", nameof(profil));
        }
    }
}
