/*
 * Declares a record that pairs SzallitolevelId with the Uj flag, compared by value.
 */
namespace LELTAR_WPF
{
    internal sealed record SzallitolevelAtveteliEredmeny(int SzallitolevelId, bool Uj);
}
