/*
 * Wraps one row of a raw FIFO source table, holding its values in an array that is read by column
 * name through the owning table. Every read goes through the indexer, so IsNull and Field also
 * reject unknown column names and values of type FifoNemSkalarErtek.
 */
namespace LELTAR.Shared
{
    /// <summary>Egy nyers FIFO-forrástábla egyetlen sora, oszlopnév szerinti hozzáféréssel.</summary>
    internal sealed class FifoNyersSor
    {
        private readonly object?[] ertekek;

        internal FifoNyersSor(FifoNyersTabla tabla, int sorszam, object?[] ertekek)
        {
            Tabla = tabla;
            Sorszam = sorszam;
            this.ertekek = ertekek;
        }

        internal FifoNyersTabla Tabla { get; }

        internal int Sorszam { get; }

        /// <summary>
        /// Throws ArgumentException when Tabla.Tipus returns null for the name. Otherwise it reads
        /// the slot at Tabla.Pozicio(nev), and throws InvalidOperationException if that slot holds
        /// a FifoNemSkalarErtek.
        /// </summary>
        internal object? this[string nev]
        {
            get
            {
                if (Tabla.Tipus(nev) == null)
                    throw new System.ArgumentException("Column '" + nev + "' does not belong to table " + Tabla.TableName + ".");

                object? ertek = ertekek[Tabla.Pozicio(nev)];
                if (ertek is FifoNemSkalarErtek nemSkalar)
                    throw new System.InvalidOperationException("A FIFO-forrás nem skalárértékű: " + Tabla.TableName + "." + nev + " (" + nemSkalar.Tipus + ").");

                return ertek;
            }
        }

        internal bool IsNull(string nev)
        {
            return this[nev] == null;
        }

        internal T Field<T>(string nev)
        {
            object? ertek = this[nev];
            // A null value gives default(T), for example 0 for int. A non-null value is cast
            // directly, so if the stored type differs from T the cast throws InvalidCastException.
            return ertek != null ? (T)ertek : default!;
        }
    }
}
