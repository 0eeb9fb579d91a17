/*
 * Writes and labels three output states of a document row: document generation, printing and, for
 * invoices only, NAV submission. They are kept as lowercase codes in dokumentum_allapot,
 * nyomtatasi_allapot and nav_allapot. New and imported rows get all starting values, plus their
 * source mark, in one call. Later steps each overwrite a single column. Every state write goes
 * through Beallit, which throws when the row or column is missing, unlike the source mark, which
 * is skipped silently. The Felirat methods turn stored codes back into display text.
 */
using System;
using System.Data;

namespace LELTAR.Shared;

public static class BizonylatKimenetiAllapotKezelo
{
    public const string Ismeretlen = "ismeretlen";
    public const string DokumentumNincsEloallitva = "nincs_eloallitva";
    public const string DokumentumEloallitva = "eloallitva";
    public const string DokumentumTervezetEloallitva = "tervezet_eloallitva";
    public const string NyomtatasNemTortent = "nem_nyomtatott";
    public const string NyomtatasMegtortent = "kinyomtatva";
    public const string NyomtatasElkuldve = "elkuldve";
    public const string NyomtatasProbaElkuldve = "proba_elkuldve";
    public const string NavNemAlkalmazhato = "nem_alkalmazhato";
    public const string NavNemKuldott = "nem_kuldott";
    public const string NavVarakozik = "varakozik";
    public const string NavBekuldve = "bekuldve";
    public const string NavReceived = "received";
    public const string NavProcessing = "processing";
    public const string NavSaved = "saved";
    public const string NavDone = "done";
    public const string NavAborted = "aborted";
    public const string NavHiba = "hiba";
    public const string NavEgyeztetendo = "egyeztetendo";

    /// <summary>
    /// The source mark is written first, so if a state column is missing, the exception leaves that
    /// mark (and any earlier state) already written. Non-invoice rows never touch nav_allapot, so
    /// they need not have that column.
    /// </summary>
    public static void BeallitUjBizonylatAllapotot(DataRow bizonylatSor, bool szamla)
    {
        // A leltárból/kézzel létrehozott bizonylat LELTAR-forrású.
        BizonylatForrasKezelo.BeallitLeltar(bizonylatSor);
        Beallit(bizonylatSor, "dokumentum_allapot", DokumentumNincsEloallitva);
        Beallit(bizonylatSor, "nyomtatasi_allapot", NyomtatasNemTortent);
        if (szamla)
        {
            Beallit(bizonylatSor, "nav_allapot", NavNemKuldott);
        }
    }

    /// <summary>
    /// This mirrors the new-document setup, but every state column gets ismeretlen and the source
    /// becomes IMPORT.
    /// </summary>
    public static void BeallitImportaltBizonylatAllapotot(DataRow bizonylatSor, bool szamla)
    {
        // Importált bizonylat: minden kimeneti állapot 'ismeretlen'.
        BizonylatForrasKezelo.BeallitImport(bizonylatSor);
        Beallit(bizonylatSor, "dokumentum_allapot", Ismeretlen);
        Beallit(bizonylatSor, "nyomtatasi_allapot", Ismeretlen);
        if (szamla)
        {
            Beallit(bizonylatSor, "nav_allapot", Ismeretlen);
        }
    }

    public static void BeallitNyugtaTervezetEloallitva(DataRow nyugtaSor)
    {
        Beallit(nyugtaSor, "dokumentum_allapot", DokumentumTervezetEloallitva);
    }

    public static void BeallitNyugtaProbanyomtatastElkuldve(DataRow nyugtaSor)
    {
        Beallit(nyugtaSor, "nyomtatasi_allapot", NyomtatasProbaElkuldve);
    }

    public static void BeallitSzamlaDokumentumEloallitva(DataRow szamlaSor)
    {
        Beallit(szamlaSor, "dokumentum_allapot", DokumentumEloallitva);
    }

    public static void BeallitSzamlaNyomtatasiFeladatElkuldve(DataRow szamlaSor)
    {
        Beallit(szamlaSor, "nyomtatasi_allapot", NyomtatasElkuldve);
    }

    public static void BeallitSzamlaNavBekuldve(DataRow szamlaSor)
    {
        Beallit(szamlaSor, "nav_allapot", NavBekuldve);
    }

    public static void BeallitSzamlaNavHibat(DataRow szamlaSor)
    {
        Beallit(szamlaSor, "nav_allapot", NavHiba);
    }

    /// <summary>
    /// Maps free-form NAV status text to a stored code. Null or blank input gives ismeretlen.
    /// Otherwise the text is trimmed, matched upper-cased, and unlisted values fall through
    /// lowercased. For example, " Received " becomes "RECEIVED", then "received", and "NEM_KULDOTT"
    /// becomes "nem_kuldott" via the fallback.
    /// </summary>
    public static string NormalizalNavAllapot(string allapot)
    {
        if (string.IsNullOrWhiteSpace(allapot))
        {
            return Ismeretlen;
        }

        var normalizalt = allapot.Trim();
        // BEKÜLDVE is matched case-insensitively before the switch. In the switch, both accented
        // and unaccented spellings are listed for VÁRAKOZIK and EGYEZTETENDŐ.
        if (string.Equals(normalizalt, "BEKÜLDVE", StringComparison.OrdinalIgnoreCase))
        {
            return NavBekuldve;
        }

        return normalizalt.ToUpperInvariant() switch
        {
            "VÁRAKOZIK" => NavVarakozik,
            "VARAKOZIK" => NavVarakozik,
            "RECEIVED" => NavReceived,
            "PROCESSING" => NavProcessing,
            "SAVED" => NavSaved,
            "DONE" => NavDone,
            "ABORTED" => NavAborted,
            "HIBA" => NavHiba,
            "EGYEZTETENDŐ" => NavEgyeztetendo,
            "EGYEZTETENDO" => NavEgyeztetendo,
            _ => normalizalt.ToLowerInvariant()
        };
    }

    /// <summary>
    /// The status is normalized before storing, so blank input stores ismeretlen.
    /// </summary>
    public static void BeallitSzamlaNavAllapotot(DataRow szamlaSor, string allapot)
    {
        Beallit(szamlaSor, "nav_allapot", NormalizalNavAllapot(allapot));
    }

    /// <summary>
    /// Only exact, case-sensitive matches on the stored codes get a label. Anything else, including
    /// null or "ELOALLITVA", shows as "Ismeretlen".
    /// </summary>
    public static string DokumentumAllapotFelirat(string allapot)
    {
        if (string.Equals(allapot, DokumentumNincsEloallitva, StringComparison.Ordinal))
        {
            return "Nincs előállítva";
        }

        if (string.Equals(allapot, DokumentumEloallitva, StringComparison.Ordinal))
        {
            return "Előállítva";
        }

        if (string.Equals(allapot, DokumentumTervezetEloallitva, StringComparison.Ordinal))
        {
            return "Tervezet előállítva";
        }

        return "Ismeretlen";
    }

    /// <summary>
    /// This uses the same exact ordinal matching as the document labels, with "Ismeretlen" for any
    /// other value.
    /// </summary>
    public static string NyomtatasiAllapotFelirat(string allapot)
    {
        if (string.Equals(allapot, NyomtatasNemTortent, StringComparison.Ordinal))
        {
            return "Nem történt";
        }

        if (string.Equals(allapot, NyomtatasMegtortent, StringComparison.Ordinal))
        {
            return "Kinyomtatva";
        }

        if (string.Equals(allapot, NyomtatasElkuldve, StringComparison.Ordinal))
        {
            return "Nyomtatási feladat elküldve";
        }

        if (string.Equals(allapot, NyomtatasProbaElkuldve, StringComparison.Ordinal))
        {
            return "Próbanyomtatás elküldve";
        }

        return "Ismeretlen";
    }

    /// <summary>
    /// Unlike the other label methods, an unlisted non-blank code is shown trimmed and upper-cased
    /// rather than as "Ismeretlen". For example, "foo " shows as "FOO".
    /// </summary>
    public static string NavAllapotFelirat(string allapot)
    {
        if (string.Equals(allapot, Ismeretlen, StringComparison.Ordinal))
        {
            return "Ismeretlen";
        }

        if (string.Equals(allapot, NavNemAlkalmazhato, StringComparison.Ordinal))
        {
            return "Nem alkalmazható";
        }

        if (string.Equals(allapot, NavNemKuldott, StringComparison.Ordinal))
        {
            return "Nincs beküldve";
        }

        if (string.Equals(allapot, NavVarakozik, StringComparison.Ordinal))
        {
            return "VÁRAKOZIK";
        }

        if (string.Equals(allapot, NavBekuldve, StringComparison.Ordinal))
        {
            return "Beküldve";
        }

        if (string.Equals(allapot, NavReceived, StringComparison.Ordinal))
        {
            return "RECEIVED";
        }

        if (string.Equals(allapot, NavProcessing, StringComparison.Ordinal))
        {
            return "PROCESSING";
        }

        if (string.Equals(allapot, NavSaved, StringComparison.Ordinal))
        {
            return "SAVED";
        }

        if (string.Equals(allapot, NavDone, StringComparison.Ordinal))
        {
            return "DONE";
        }

        if (string.Equals(allapot, NavAborted, StringComparison.Ordinal))
        {
            return "ABORTED";
        }

        if (string.Equals(allapot, NavHiba, StringComparison.Ordinal))
        {
            return "HIBA";
        }

        if (string.Equals(allapot, NavEgyeztetendo, StringComparison.Ordinal))
        {
            return "EGYEZTETENDŐ";
        }

        return string.IsNullOrWhiteSpace(allapot)
            ? "Ismeretlen"
            : allapot.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// A null row throws ArgumentNullException. A row without a table or without the column throws
    /// InvalidOperationException naming the column. The value itself is written without checking it
    /// against the constants.
    /// </summary>
    private static void Beallit(DataRow sor, string oszlopNev, string ertek)
    {
        if (sor is null)
        {
            throw new ArgumentNullException(nameof(sor));
        }

        if (sor.Table is null || !sor.Table.Columns.Contains(oszlopNev))
        {
            throw new InvalidOperationException(
                $"A bizonylat kimeneti állapotához hiányzik az oszlop: {oszlopNev}.");
        }

        sor[oszlopNev] = ertek;
    }
}
