/*
 * Lists the possible outcomes of an activation or refresh operation, from success through server,
 * network and validation failures to local storage failures.
 */
namespace LELTAR_WPF.Licenc;

/// <summary>Egy aktiválási vagy frissítési művelet eredménykódja.</summary>
internal enum LicencMuveletKod
{
    Siker,
    RegiGepKliens,
    MarAktivalt,
    FuggoAktivalas,
    HibasAktivalokod,
    NincsHitelesito,
    HitelesitesiHiba,
    JogosultsagiElutasitas,
    Utkozes,
    TulSokKeres,
    SzerverNemElerheto,
    HalozatiHiba,
    HibasValasz,
    LejartValasz,
    OraElteres,
    BeallitasiHiba,
    TarolasiHiba
}
