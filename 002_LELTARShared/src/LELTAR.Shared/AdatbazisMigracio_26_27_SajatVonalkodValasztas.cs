/*
 * Runs SajatVonalkodKezelo.BiztositEgyediIndexet only when LetezikEgyediIndex reports false. The
 * 25→26 step also ends with the same BiztositEgyediIndexet call.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_26_27_SajatVonalkodValasztas : IAdatbazisMigracio
    {
        public int ForrasVerzio => 26;
        public int CelVerzio => 27;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            if (SajatVonalkodKezelo.LetezikEgyediIndex(kapcsolat, tranzakcio))
            {
                return;
            }

            SajatVonalkodKezelo.BiztositEgyediIndexet(kapcsolat, tranzakcio);
        }
    }
}
