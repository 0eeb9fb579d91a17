/*
 * Three label alignment options: Bal, Kozep and Jobb.
 */
namespace LELTAR_WPF;

internal enum CimkeIgazitas
{
    Bal,
    Kozep,
    Jobb
}
