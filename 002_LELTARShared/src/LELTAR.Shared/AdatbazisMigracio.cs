using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>
/// Két adatbázisverzió közötti, a hívó tranzakciójában végrehajtott séma- vagy adatmigráció.
/// </summary>
public interface IAdatbazisMigracio
{
    /// <summary>
    /// The database must be at ForrasVerzio before Vegrehajt runs and is left at CelVerzio, all
    /// inside the caller's transaction.
    /// </summary>
    int ForrasVerzio { get; }

    int CelVerzio { get; }

    /// <param name="kapcsolat">Megnyitott SQLite-kapcsolat.</param>
    /// <param name="tranzakcio">A lánc teljes adatbázisváltoztatásának tranzakciója.</param>
    void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio);
}

/// <summary>
/// SQLite-mentéshez kapcsolódó kiegészítő előkészítési és mentési lépések.
/// </summary>
public interface ISqliteMentesKiegeszites
{
    void Elokeszit(SqliteConnection kapcsolat);

    /// <summary>
    /// Unlike Elokeszit, this step gets the caller's transaction.
    /// </summary>
    void Ment(SqliteConnection kapcsolat, SqliteTransaction tranzakcio);
}
