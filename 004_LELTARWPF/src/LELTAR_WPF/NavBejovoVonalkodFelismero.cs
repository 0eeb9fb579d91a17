/*
 * Builds and caches, per DataSet, the barcodes of active products: each product's own code from
 * the "leltar" table plus normalized codes from the "vonalkod" table whose "sorsz" names an active
 * product. Both public lookups share one lazily built VonalkodIndex per DataSet. The index listens
 * to row change, delete and clear events on the two tables, and snapshots each active row's id and
 * code while it is built. It drops its cached result when one of those values changes, a table is
 * cleared, or the DataSet holds a different table object under either name. VonalkodAlaku
 * separately checks the shape and check digit of a candidate code.
 */
using System.Collections.Frozen;
using System.Data;
using System.Runtime.CompilerServices;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class NavBejovoVonalkodFelismero
    {
        /// <summary>
        /// Keyed weakly on the DataSet, so a cache entry goes away with its DataSet and never needs
        /// explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<DataSet, VonalkodIndex> Indexek = new();
        /// <summary>
        /// Returned for a null DataSet so callers always get a case-insensitive set, even when it
        /// is empty.
        /// </summary>
        private static readonly IReadOnlySet<string> UresKodok =
            FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        internal static IReadOnlySet<string> IsmertVonalkodok(DataSet? adatbazis)
            => adatbazis is null ? UresKodok : Indexek.GetValue(adatbazis, _ => new VonalkodIndex()).Olvas(adatbazis).Kodok;

        internal static IReadOnlyDictionary<int, string[]> TermekVonalkodok(DataSet? adatbazis, IReadOnlySet<int> ids)
        {
            if (adatbazis is null || ids.Count == 0)
                return System.Collections.Immutable.ImmutableDictionary<int, string[]>.Empty;
            var index = Indexek.GetValue(adatbazis, _ => new VonalkodIndex()).Olvas(adatbazis).TermekKodok;
            // Ids with no barcode are left out, not mapped to empty arrays; the arrays are the
            // same instances held in the cached index.
            return ids.Where(index.ContainsKey).ToDictionary(id => id, id => index[id]);
        }

        internal static IEnumerable<(int TermekId, string Kod)> OlvasVonalkodokat(DataSet? adatbazis)
            => OlvasVonalkodokat(adatbazis, null);

        private static IEnumerable<(int TermekId, string Kod)> OlvasVonalkodokat(DataSet? adatbazis,
            Action<DataRow>? kovet)
        {
            var productIds = new HashSet<int>();
            // The "leltar" pass also fills productIds, so the "vonalkod" pass can drop codes of
            // missing or inactive products.
            if (adatbazis?.Tables["leltar"] is not { } products) yield break;
            foreach (DataRow row in products.Rows)
            {
                if (!Aktiv(row)) continue;
                // The tracker runs before the null-id check, so active rows without an id are
                // snapshotted too, and giving one an id later invalidates the index.
                kovet?.Invoke(row);
                if (row.IsNull("azonosito")) continue;
                var productId = Convert.ToInt32(row["azonosito"]);
                productIds.Add(productId);
                var ownCode = SajatVonalkodKezelo.SajatKod(row);
                if (ownCode.Length > 0) yield return (productId, ownCode);
            }
            if (adatbazis.Tables["vonalkod"] is not { } codes) yield break;
            foreach (DataRow row in codes.Rows)
            {
                if (!Aktiv(row)) continue;
                kovet?.Invoke(row);
                if (row.IsNull("sorsz")) continue;
                var productId = Convert.ToInt32(row["sorsz"]);
                if (!productIds.Contains(productId)) continue;
                var code = VonalkodKezelo.Normalizal(Convert.ToString(row["kod"]));
                if (code.Length > 0) yield return (productId, code);
            }
        }

        // Vonalkód alakú: 8, 12-14 számjegy és nem csupa nulla.
        internal static bool VonalkodAlaku(string code)
        {
            // Only lengths 8, 12, 13 and 14 pass; 8-digit codes are checked by ErvenyesEan8, the
            // rest here with weights alternating 1 and 3 from the rightmost digit (weight = 4 -
            // weight). Example "000000000017": 7×1 + 1×3 = 10, and 10 % 10 == 0, so it is
            // accepted.
            if ((code.Length != 8 && code.Length is < 12 or > 14) ||
                code.All(c => c == '0')) return false;
            if (code.Length == 8) return SajatVonalkodKezelo.ErvenyesEan8(code);
            var sum = 0;
            var weight = 1;
            for (var i = code.Length - 1; i >= 0; i--)
            {
                var d = code[i] - '0';
                // Any non-digit character rejects the code during the loop.
                if (d is < 0 or > 9) return false;
                sum += d * weight;
                weight = 4 - weight;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// Added, Modified and Unchanged rows count; detached and deleted rows are ignored
        /// everywhere.
        /// </summary>
        private static bool Aktiv(DataRow row)
            => row.RowState is not (DataRowState.Detached or DataRowState.Deleted);

        private sealed class VonalkodIndex
        {
            private DataTable? termekek, vonalkodok;
            private (IReadOnlySet<string> Kodok, IReadOnlyDictionary<int, string[]> TermekKodok)? index;
            private readonly Dictionary<DataRow, (object? Azonosito, object? Kod)> sorErtekek = new();

            internal (IReadOnlySet<string> Kodok, IReadOnlyDictionary<int, string[]> TermekKodok) Olvas(DataSet db)
            {
                // Re-hooks events if the DataSet now holds a different table object under either
                // name; any swap also clears the cached index.
                Kovet(ref termekek, db.Tables["leltar"]);
                Kovet(ref vonalkodok, db.Tables["vonalkod"]);
                if (index is { } o) return o;
                // Snapshots are rebuilt from scratch so rows that are no longer active do not keep
                // stale entries.
                sorErtekek.Clear();
                // The tracker records each visited row's id and code while enumerating;
                // ToDictionary forces the full enumeration, so snapshots are complete before the
                // index is stored.
                var termekKodok = OlvasVonalkodokat(db, row => sorErtekek[row] = SorErteke(row))
                    .GroupBy(item => item.TermekId)
                    .ToDictionary(group => group.Key,
                        group => group.Select(item => item.Kod).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
                // The flat set is case-insensitive, so a code attached to two products appears
                // once.
                index = (termekKodok.Values.SelectMany(kodok => kodok)
                        .ToFrozenSet(StringComparer.OrdinalIgnoreCase), termekKodok);
                return index.Value;
            }

            private void Kovet(ref DataTable? elozo, DataTable? uj)
            {
                if (ReferenceEquals(elozo, uj)) return;
                if (elozo is not null)
                {
                    elozo.RowChanged -= SorValtozott;
                    elozo.RowDeleted -= SorValtozott;
                    elozo.TableCleared -= TablaUritve;
                }
                elozo = uj;
                if (uj is not null)
                {
                    uj.RowChanged += SorValtozott;
                    uj.RowDeleted += SorValtozott;
                    uj.TableCleared += TablaUritve;
                }
                index = null;
            }

            private (object? Azonosito, object? Kod) SorErteke(DataRow sor)
            {
                // Inactive rows give (null, null), the same value GetValueOrDefault yields for a
                // row that was never snapshotted.
                if (!Aktiv(sor)) return default;
                var termek = ReferenceEquals(sor.Table, termekek);
                // A missing code column yields a null code instead of throwing.
                var kodOszlop = sor.Table.Columns[termek ? "sajat_vonalkod" : "kod"];
                return (sor[termek ? "azonosito" : "sorsz"], kodOszlop is null ? null : sor[kodOszlop]);
            }

            private void SorValtozott(object sender, DataRowChangeEventArgs e)
            {
                // Invalidates only when id or code differs from the snapshot; editing other
                // columns keeps the index. A new row or a deleted row whose values differ from its
                // snapshot triggers a rebuild.
                if (index.HasValue && !sorErtekek.GetValueOrDefault(e.Row).Equals(SorErteke(e.Row)))
                    index = null;
            }
            /// <summary>
            /// Clearing either table always invalidates, since Clear raises no per-row events here.
            /// </summary>
            private void TablaUritve(object? sender, DataTableClearEventArgs e) => index = null;
        }
    }
}
