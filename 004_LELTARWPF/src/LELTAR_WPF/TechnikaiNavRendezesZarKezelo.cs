/*
 * Reads and writes a boolean lock flag kept in a named column of an invoice DataRow. Reading is
 * lenient: a missing row, table or column, or a DBNull cell, all mean "not locked". Setting or
 * clearing the flag is strict and throws first, so a write never silently does nothing.
 */
using System;
using System.Data;

namespace LELTAR_WPF;

/// <summary>
/// Technikailag zárolt helyi számla állapotát kezeli.
///
/// A zárolási jelző a számla sorának egy helyi oszlopában tárolódik.
/// Ez nem NAV-státusz, hanem helyi adat.
/// </summary>
internal static class TechnikaiNavRendezesZarKezelo
{
    internal const string OszlopNev = "technikai_nav_rendezes_zarolt";

    internal static bool Zarolt(DataRow szamlaSor)
    {
        // A row detached from any table, a schema without the column, or a null cell all read as
        // unlocked.
        if (szamlaSor?.Table == null
            || !szamlaSor.Table.Columns.Contains(OszlopNev)
            || szamlaSor.IsNull(OszlopNev))
        {
            return false;
        }

        // If the column holds a number rather than a bool, Convert.ToBoolean treats any nonzero
        // value as true.
        return Convert.ToBoolean(szamlaSor[OszlopNev]);
    }

    internal static void Lezar(DataRow szamlaSor)
    {
        Ellenoriz(szamlaSor);
        szamlaSor[OszlopNev] = true;
    }

    internal static void Felold(DataRow szamlaSor)
    {
        Ellenoriz(szamlaSor);
        szamlaSor[OszlopNev] = false;
    }

    /// <summary>
    /// Shared precondition for Lezar and Felold: the row must belong to a table that has the flag
    /// column.
    /// </summary>
    private static void Ellenoriz(DataRow szamlaSor)
    {
        if (szamlaSor?.Table == null)
        {
            throw new ArgumentNullException(nameof(szamlaSor));
        }

        if (!szamlaSor.Table.Columns.Contains(OszlopNev))
        {
            throw new InvalidOperationException(
                "A számla táblájából hiányzik a technikai NAV-rendezés zárolási oszlopa.");
        }
    }
}
