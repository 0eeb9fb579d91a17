namespace LELTAR_WPF
{
    /// <summary>
    /// Reprezentálja a bizonylat mentési műveletének eredményét.
    /// <para>
    /// Tartalmazza a sikeresség jelzőt, a felhasználóbarát üzenetet, a dialógus címét,
    /// a hiba jelzőt, a frissítés szükségességének jelzőt és
    /// opcionálisan a frissen létrehozott bizonylat azonosítóját.
    /// </para>
    /// </summary>
    internal sealed class SzallitolevelBizonylatMentesEredmeny
    {
        /// <summary>
        /// Jelzi, hogy a mentési művelet sikeres volt-e.
        /// </summary>
        public bool Sikeres { get; private set; }

        /// <summary>
        /// Jelzi, hogy a mentés után a nézet frissítése szükséges-e.
        /// </summary>
        public bool FrissitesSzukseges { get; private set; }

        /// <summary>
        /// Jelzi, hogy az eredmény hibaként kezelendő-e.
        /// </summary>
        public bool Hiba { get; private set; }

        /// <summary>
        /// Az újonnan létrehozott bizonylat azonosítója, ha sikeres volt a mentés.
        /// </summary>
        public int? BizonylatId { get; private set; }

        /// <summary>
        /// Részletes hibatípus.
        /// </summary>
        public SzallitolevelBizonylatHibaTipus HibaTipus { get; private set; }

        /// <summary>
        /// Felhasználóbarát üzenet a felület számára.
        /// </summary>
        public string Uzenet { get; private set; }

        /// <summary>
        /// MessageBox vagy más dialógus címe.
        /// </summary>
        public string Cim { get; private set; }

        /// <summary>
        /// Sikeres mentési eredményt hoz létre.
        /// </summary>
        /// <param name="uzenet">Felhasználóbarát üzenet (pl. „Bizonylat rögzítve (ID: 123)").</param>
        /// <param name="bizonylatId">Opcionális bizonylat azonosító, ha ismert.</param>
        public static SzallitolevelBizonylatMentesEredmeny Siker(string uzenet, int? bizonylatId = null)
            => new SzallitolevelBizonylatMentesEredmeny
            {
                Sikeres = true,
                FrissitesSzukseges = true,
                BizonylatId = bizonylatId,
                HibaTipus = SzallitolevelBizonylatHibaTipus.Informacio,
                Uzenet = uzenet,
                Cim = "Bizonylatrögzítés"
            };

        /// <summary>
        /// Sikertelen mentési eredményt hoz létre.
        /// </summary>
        /// <param name="uzenet">A hiba okát leíró felhasználóbarát üzenet.</param>
        /// <param name="cim">A megjelenítendő ablakcím.</param>
        /// <param name="hiba">Hibaként (true) vagy információként kezelendő-e (false).</param>
        /// <param name="frissitesSzukseges">Jelzi, hogy a mentés sikertelen volta ellenére szükséges-e nézetfrissítés.</param>
        public static SzallitolevelBizonylatMentesEredmeny Sikertelen(string uzenet, string cim, bool hiba, bool frissitesSzukseges = false)
            => Sikertelen(uzenet, cim, hiba ? SzallitolevelBizonylatHibaTipus.Hiba : SzallitolevelBizonylatHibaTipus.Informacio, frissitesSzukseges);

        /// <summary>Sikertelen mentés részletes hibatípussal.</summary>
        public static SzallitolevelBizonylatMentesEredmeny Sikertelen(string uzenet, string cim, SzallitolevelBizonylatHibaTipus hibaTipus, bool frissitesSzukseges = false)
            => new SzallitolevelBizonylatMentesEredmeny
            {
                Uzenet = uzenet,
                Cim = cim,
                Hiba = hibaTipus == SzallitolevelBizonylatHibaTipus.Hiba,
                HibaTipus = hibaTipus,
                FrissitesSzukseges = frissitesSzukseges
            };
    }
}
