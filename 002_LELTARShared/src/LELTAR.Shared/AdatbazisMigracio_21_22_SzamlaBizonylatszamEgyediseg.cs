/*
 * Delegates to SzamlaBizonylatszamEgyedisegKezelo. LetezikEgyediIndex is asked first, and
 * BiztositEgyediIndexet runs only when it reports false; both run inside the caller's transaction.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_21_22_SzamlaBizonylatszamEgyediseg : IAdatbazisMigracio
    {
        public int ForrasVerzio => 21;

        public int CelVerzio => 22;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            if (SzamlaBizonylatszamEgyedisegKezelo.LetezikEgyediIndex(kapcsolat, tranzakcio))
            {
                return;
            }

            SzamlaBizonylatszamEgyedisegKezelo.BiztositEgyediIndexet(kapcsolat, tranzakcio);
        }
    }
}
