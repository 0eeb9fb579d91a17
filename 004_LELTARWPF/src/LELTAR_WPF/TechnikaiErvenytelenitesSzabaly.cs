/*
 * Decides, from plain strings, whether an invoice category is one of two recognised values, brings
 * it to a canonical upper-case form, and compares local, NAV and printed categories. Every other
 * method goes through NormalizalIsmertKategoriat, so null, blank or unknown input collapses to an
 * empty string and counts as "no value" rather than as a mismatch.
 */
using LELTAR.Shared;
using System;

namespace LELTAR_WPF;

/// <summary>
/// Tisztán a technikai hibajavítás
/// döntési szabályait tartalmazza. Így a futásidejűen sokat változó
/// SQLite/NAV/nyomtatási környezettől függetlenül is külön ellenőrizhető.
/// </summary>
internal static class TechnikaiErvenytelenitesSzabaly
{
    internal static bool IsmertKategoria(string kategoria)
    {
        // Null becomes empty and surrounding whitespace is ignored, so " normal " still counts as
        // known.
        string normalizalt = (kategoria ?? string.Empty).Trim();

        return string.Equals(normalizalt, "NORMAL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizalt, "SIMPLIFIED", StringComparison.OrdinalIgnoreCase);
    }

    internal static string NormalizalIsmertKategoriat(string kategoria)
    {
        if (!IsmertKategoria(kategoria))
        {
            return string.Empty;
        }

        // Only the two known values get past the check, so anything that is not SIMPLIFIED is
        // NORMAL; for example "Simplified " gives "SIMPLIFIED" and "normal" gives "NORMAL".
        return string.Equals((kategoria ?? string.Empty).Trim(), "SIMPLIFIED", StringComparison.OrdinalIgnoreCase)
            ? "SIMPLIFIED"
            : "NORMAL";
    }

    internal static bool NavEsNyomtatottKategoriaElter(string navKategoria, string nyomtatottKategoria)
    {
        string normalizaltNav = NormalizalIsmertKategoriat(navKategoria);
        string normalizaltNyomtatott = NormalizalIsmertKategoriat(nyomtatottKategoria);

        // A difference is reported only when both sides are known: "NORMAL" against an unknown
        // value returns false, while "normal" against "SIMPLIFIED" returns true.
        return normalizaltNav.Length > 0
            && normalizaltNyomtatott.Length > 0
            && !string.Equals(normalizaltNav, normalizaltNyomtatott, StringComparison.Ordinal);
    }

    internal static string UjrakuldesEllenorzesiHiba(string kategoria, string fizetesiMod)
    {
        string normalizalt = NormalizalIsmertKategoriat(kategoria);

        // An empty result means the local category was unknown, so the shared permission check
        // never receives it.
        if (normalizalt.Length == 0)
        {
            return "A helyi számlakategória nem NORMAL vagy SIMPLIFIED.";
        }

        if (!SzamlaKategoriaKezelo.KategoriaEngedelyezett(normalizalt, fizetesiMod))
        {
            return "SIMPLIFIED számla csak készpénzes vagy bankkártyás fizetési móddal küldhető újra.";
        }

        // An empty string signals that there is no error; any other return value is a message for
        // the user.
        return string.Empty;
    }

    internal static string NyomtatottKategoriaFelirat(string kategoria)
    {
        string normalizalt = NormalizalIsmertKategoriat(kategoria);

        if (string.Equals(normalizalt, "NORMAL", StringComparison.Ordinal))
        {
            return "NORMAL (A4)";
        }

        if (string.Equals(normalizalt, "SIMPLIFIED", StringComparison.Ordinal))
        {
            return "SIMPLIFIED (80 mm)";
        }

        // Null, blank or unrecognised input.
        return "ISMERETLEN";
    }
}
