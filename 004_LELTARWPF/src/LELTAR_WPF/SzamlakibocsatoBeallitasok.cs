/*
 * Settings object holding the issuer's identifier, revision, address and contact fields, read and
 * written as JSON by SzamlakibocsatoBeallitasTarolo. New instances default to empty strings and a
 * preset country.
 */
using System;
using System.Text.Json;

namespace LELTAR_WPF
{
    internal sealed class SzamlakibocsatoBeallitasok
    {
        public Guid? CegAzonosito { get; set; }

        public long Revizio { get; set; }

        public string Nev { get; set; } = "";
        public string Orszag { get; set; } = "Magyarország";
        public string Iranyitoszam { get; set; } = "";
        public string Varos { get; set; } = "";
        public string Cim { get; set; } = "";
        public string Adoszam { get; set; } = "";
        public string Bankszamla { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Email { get; set; } = "";

        /// <summary>
        /// Country, bank account, phone and email are optional; the other five text fields must be
        /// non-blank.
        /// </summary>
        public bool KotelezoAdatokKitoltve =>
            !string.IsNullOrWhiteSpace(Nev) &&
            !string.IsNullOrWhiteSpace(Iranyitoszam) &&
            !string.IsNullOrWhiteSpace(Varos) &&
            !string.IsNullOrWhiteSpace(Cim) &&
            !string.IsNullOrWhiteSpace(Adoszam);
    }
}
