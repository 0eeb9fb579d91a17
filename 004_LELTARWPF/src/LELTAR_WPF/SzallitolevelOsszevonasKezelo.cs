/*
 * Merges header rows of the szallitolevelek table into the one with the smallest id, undoes such a
 * merge from its stored history, or splits selected transaction rows off onto a new header, all by
 * editing an in-memory DataSet. Transactions belong to a header when their kapcsolt_tipus is
 * "szallitolevel" and their kapcsolt_id is that header's id, and KapcsoltSorok is the shared query
 * for that link. Each operation checks everything first and asks the optional confirmation
 * callback. It then snapshots the rows and counter rows it will touch, makes its changes and calls
 * the supplied save action last. If any step after the snapshots throws, including the save, the
 * snapshots are restored, newly added headers are removed, and a result carrying the error text is
 * returned instead of an exception.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>Szállítólevelek aktuális összevonásának vagy részleges szétválasztásának adatbázis-logikája ablak nélkül.</summary>
internal static class SzallitolevelOsszevonasKezelo
{
    /// <summary>A legkisebb azonosítójú szállítólevél marad a többi tételeivel együtt.</summary>
    public static SzallitolevelOsszevonasiEredmeny Osszevon(
        DataSet? adatbazis,
        IReadOnlyList<int> kijeloltAzonositok,
        IReadOnlyCollection<int> nyitottSzallitolevelAzonositok,
        Func<string, string, bool>? megerosites,
        Action adatbazisMentes)
    {
        // A null selection becomes empty, and non-positive and duplicate ids are dropped before
        // sorting, so [7, 3, 3, 0] becomes [3, 7] and the first element is the header that
        // survives.
        List<int> azonositok = (kijeloltAzonositok ?? Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();
        if (azonositok.Count < 2)
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Legalább két szállítólevelet kell kijelölni.",
                SzallitolevelOsszevonasiUzenetTipus.Informacio);
        }

        // A null DataSet yields null for both tables, so it takes the same error path as a missing
        // table.
        DataTable? fejlecek = adatbazis?.Tables["szallitolevelek"];
        DataTable? tranzakciok = adatbazis?.Tables["tranzakciok"];
        if (fejlecek is null || tranzakciok is null)
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Hiányzik a szállítólevelek vagy a tranzakciók táblája.",
                SzallitolevelOsszevonasiUzenetTipus.Hiba);
        }

        // Bizonylatolt reads lezart further down, so a missing column is reported here as a
        // message instead of surfacing as a column exception.
        if (!fejlecek.Columns.Contains("lezart"))
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Hiányzik a szállítólevelek lezart mezője.",
                SzallitolevelOsszevonasiUzenetTipus.Hiba);
        }

        // One open id among the selection blocks the whole merge; a null collection counts as
        // nothing open.
        if ((nyitottSzallitolevelAzonositok ?? Array.Empty<int>()).Any(azonositok.Contains))
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "A kijelölt szállítólevelek valamelyike éppen nyitva van.\r\n\r\n" +
                "Előbb zárd be a hozzá tartozó munkalapot.",
                SzallitolevelOsszevonasiUzenetTipus.Figyelmeztetes);
        }

        List<DataRow> kijeloltSorok = [];
        foreach (int azonosito in azonositok)
        {
            // Rows.Find looks up by the table's primary key; a null result means the header
            // disappeared after it was selected.
            DataRow? sor = fejlecek.Rows.Find(azonosito);
            if (sor is null)
            {
                return SzallitolevelOsszevonasiEredmeny.Hiba(
                    $"A #{azonosito} szállítólevél már nem található.",
                    SzallitolevelOsszevonasiUzenetTipus.Figyelmeztetes);
            }
            kijeloltSorok.Add(sor);
        }

        if (azonositok.Any(id => SzallitolevelBefizetesTarolo.VanElozmeny(adatbazis, id)))
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Befizetési előzményt tartalmazó szállítólevél nem vonható össze: a befizetést nem osztjuk másik bizonylatra.",
                SzallitolevelOsszevonasiUzenetTipus.Figyelmeztetes);
        }

        if (kijeloltSorok.Any(Bizonylatolt))
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Lezárt szállítólevelet nem lehet összevonni.",
                SzallitolevelOsszevonasiUzenetTipus.Figyelmeztetes);
        }

        // The null check has to come first, because Convert.ToInt32 on DBNull throws.
        if (kijeloltSorok.Any(sor => sor.IsNull("partner_id")))
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Az egyik kijelölt szállítólevélhez nincs partner rendelve.",
                SzallitolevelOsszevonasiUzenetTipus.Figyelmeztetes);
        }

        // The first row, which has the smallest id, sets the reference partner; any other value
        // rejects the merge.
        int partnerId = Convert.ToInt32(kijeloltSorok[0]["partner_id"]);
        if (kijeloltSorok.Any(sor => Convert.ToInt32(sor["partner_id"]) != partnerId))
        {
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Csak azonos partnerhez tartozó szállítólevelek vonhatók össze.",
                SzallitolevelOsszevonasiUzenetTipus.Figyelmeztetes);
        }

        int foSzallitolevelId = azonositok.Min();
        List<int> megszunoAzonositok = azonositok
            .Where(id => id != foSzallitolevelId)
            .ToList();

        // With no callback the merge proceeds without asking; a false answer cancels before
        // anything has been modified.
        if (megerosites is not null &&
            !megerosites(
                $"A #{foSzallitolevelId} marad meg.\r\n\r\n" +
                $"Beleolvad: {string.Join(", ", megszunoAzonositok.Select(id => "#" + id))}\r\n\r\n" +
                "A tételek egyetlen félretett szállítólevélhez fognak tartozni.",
                "Szállítólevelek összevonása"))
        {
            return SzallitolevelOsszevonasiEredmeny.Megszakitas();
        }

        // Only the disappearing headers' transactions are repointed, since the survivor's own
        // transactions already reference it.
        List<DataRow> tranzakcioSorok = KapcsoltSorok(tranzakciok, megszunoAzonositok);
        List<DataRow> megtartottakTorolnivaloi = kijeloltSorok
            .Where(sor => Convert.ToInt32(sor["szallitolevel_id"]) != foSzallitolevelId)
            .ToList();

        // Snapshots are taken before any change so the catch block can put everything back. The
        // header snapshots include the survivor because its osszevonas_elozmeny_json is
        // overwritten.
        List<DataRowAllapotPillanatkep> tranzakcioMentes =
            tranzakcioSorok.Select(DataRowAllapotKezelo.Rogzit).ToList();
        List<DataRowAllapotPillanatkep> fejlecMentes =
            kijeloltSorok.Select(DataRowAllapotKezelo.Rogzit).ToList();
        // The survivor's row was found in the loop above, which justifies the non-null assertion.
        DataRow foFejlec = fejlecek.Rows.Find(foSzallitolevelId)!;
        DataTable szamlalok = adatbazis!.Tables["id_szamlalok"]!;
        KulcsosDataRowAllapotPillanatkep szamlaloMentes =
            DataRowAllapotKezelo.RogzitKulcsosSort(szamlalok, "szallitolevel_id");
        try
        {
            // The history stores every selected header together with the transactions of all
            // selected ids, the survivor's included. Visszavon needs both to rebuild the original
            // headers and send each transaction back to its source.
            foFejlec["osszevonas_elozmeny_json"] =
                SzallitolevelOsszevonasElozmeny.Rogzit(kijeloltSorok,
                    KapcsoltSorok(tranzakciok, azonositok));
            // The counter is derived and written before the deletes below, while the merged
            // headers are still live rows in the table.
            IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "szallitolevel_id",
                IdSzamlaloKezelo.KovetkezoId(szamlalok, "szallitolevel_id", fejlecek, "szallitolevel_id"));

            foreach (DataRow tranzakciosSor in tranzakcioSorok)
            {
                tranzakciosSor["kapcsolt_id"] = foSzallitolevelId;
            }

            foreach (DataRow torlendoSor in megtartottakTorolnivaloi)
            {
                // Delete only marks the rows as Deleted until changes are accepted; KapcsoltSorok
                // skips rows in that state.
                torlendoSor.Delete();
            }

            // The save runs inside the try, so a failing save also rolls back the in-memory
            // changes.
            adatbazisMentes();
        }
        catch (Exception hiba)
        {
            // The refresh flag is set because rows were already modified before the failure.
            SzallitolevelMentesKezelo.VisszagorgetSzallitolevelekOsszevonasat(
                tranzakcioMentes, fejlecMentes);
            DataRowAllapotKezelo.Visszaallit(szamlaloMentes);
            return SzallitolevelOsszevonasiEredmeny.Hiba(
                "Az összevonás nem történt meg:\r\n\r\n" + hiba.Message,
                SzallitolevelOsszevonasiUzenetTipus.Hiba,
                frissitesSzukseges: true);
        }

        return SzallitolevelOsszevonasiEredmeny.Siker(foSzallitolevelId);
    }

    /// <summary>
    /// Returns the live rows of the table that point at any of the given ids with type
    /// "szallitolevel"; rows with a null type or a null id are skipped.
    /// </summary>
    private static List<DataRow> KapcsoltSorok(
        DataTable tabla,
        IReadOnlyCollection<int> megszunoAzonositok)
        => tabla.Rows
            .Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && !sor.IsNull("kapcsolt_tipus")
                && !sor.IsNull("kapcsolt_id")
                && sor["kapcsolt_tipus"].ToString() == "szallitolevel"
                && megszunoAzonositok.Contains(Convert.ToInt32(sor["kapcsolt_id"])))
            .ToList();

    /// <summary>Visszatölti a rögzített eredet tételeit és fejléceit. A törölt tételek nem térnek vissza.</summary>
    internal static SzallitolevelOsszevonasiEredmeny Visszavon(
        DataSet? adatbazis,
        int szallitolevelId,
        IReadOnlyCollection<int> nyitottSzallitolevelAzonositok,
        Func<string, string, bool>? megerosites,
        Action adatbazisMentes)
    {
        // These lists record only what has actually been changed, so a failure during validation
        // leaves them empty and rollback does nothing.
        List<DataRowAllapotPillanatkep> vegrehajtottFejlecMentes = [];
        List<DataRow> ujonLetrehozottFejlecek = [];
        // This flag becomes true just before the first modification and is passed as the third
        // argument of Hiba, so errors raised during validation report false.
        bool penzugyBizonytalan = false;
        try
        {
            // The null check sits inside the try, so a missing save action comes back as an error
            // result like every other failure.
            ArgumentNullException.ThrowIfNull(adatbazisMentes);
            DataRow foFejlec = EllenorizSzetvalasztast(adatbazis, szallitolevelId, nyitottSzallitolevelAzonositok);
            // A merged header without stored history cannot be undone; the error message directs
            // the user to splitting instead.
            SzallitolevelOsszevonasElozmeny? elozo = SzallitolevelOsszevonasElozmeny.Olvas(foFejlec)
                ?? throw new InvalidOperationException("Ehhez a korábbi összevonáshoz nincs mentett eredet. A Szétválasztás művelettel jelöld ki az új szállítólevél tételeit.");
            if (!elozo.Fejlecek.ContainsKey(szallitolevelId)) throw new InvalidOperationException("Az összevonási eredet nem ehhez a szállítólevélhez tartozik.");
            DataTable fejlecek = foFejlec.Table!;
            // Each header id stored in the history is turned into a row built for this table; all
            // but the current header's row are added to the table below.
            Dictionary<int, DataRow> eredetiFejlecek = elozo.Fejlecek.Keys.ToDictionary(id => id, id => elozo.VisszaallitottFejlec(fejlecek, id));
            foreach (KeyValuePair<int, DataRow> eredetiFejlec in eredetiFejlecek)
            {
                if (Bizonylatolt(eredetiFejlec.Value)) throw new InvalidOperationException("A mentett eredet lezárt bizonylatot tartalmaz.");
                // The current id may already exist because that row is overwritten in place; any
                // other original id must be free.
                if (eredetiFejlec.Key != szallitolevelId && fejlecek.Rows.Find(eredetiFejlec.Key) is not null) throw new InvalidOperationException("Az eredeti szállítólevél azonosítója már foglalt: #" + eredetiFejlec.Key);
                string szam = Convert.ToString(eredetiFejlec.Value["bizonylatszam"])!;
                // A non-blank original document number must not appear on any other live row. The
                // current header is excluded because its own number is replaced.
                if (!string.IsNullOrWhiteSpace(szam) && fejlecek.Rows.Cast<DataRow>().Any(sor => sor.RowState != DataRowState.Deleted && !ReferenceEquals(sor, foFejlec) && string.Equals(Convert.ToString(sor["bizonylatszam"]), szam, StringComparison.Ordinal))) throw new InvalidOperationException("Az eredeti bizonylatszám már foglalt: " + szam);
            }

            // These are the header's transactions as they stand now, including any added after the
            // merge.
            List<DataRow> tranzakciok = KapcsoltSorok(adatbazis!.Tables["tranzakciok"]!, [szallitolevelId]);
            // Transactions missing from the history go to this header, and the confirmation text
            // names its original document number.
            int foSzallitolevelId = elozo.LegujabbAzonosito();
            if (megerosites is not null && !megerosites(
                "Az eredeti szállítólevelek visszaállnak az aktuális tételekkel.\r\nA törölt tételek nem térnek vissza. Az utólag hozzáadott tételek ide kerülnek: " + Convert.ToString(eredetiFejlecek[foSzallitolevelId]["bizonylatszam"]) + ".", "Összevonás visszavonása"))
                return SzallitolevelOsszevonasiEredmeny.Megszakitas();

            // The current header and the transactions are snapshotted; re-added headers are
            // tracked separately so rollback can remove them.
            vegrehajtottFejlecMentes.Add(DataRowAllapotKezelo.Rogzit(foFejlec));
            vegrehajtottFejlecMentes.AddRange(tranzakciok.Select(DataRowAllapotKezelo.Rogzit));
            penzugyBizonytalan = true;
            // The current header is overwritten in place with the values the history holds for it.
            foFejlec.ItemArray = eredetiFejlecek[szallitolevelId].ItemArray;
            foreach (KeyValuePair<int, DataRow> par in eredetiFejlecek.Where(par => par.Key != szallitolevelId))
            {
                ujonLetrehozottFejlecek.Add(par.Value);
                fejlecek.Rows.Add(par.Value);
            }
            foreach (DataRow tranzakcio in tranzakciok)
            {
                int id = Convert.ToInt32(tranzakcio["tranzakcio_id"]);
                // A transaction recorded in the history as coming from #7 returns to #7, while one
                // added after the merge has no entry and goes to foSzallitolevelId.
                int ujTulaj = elozo.TranzakcioForrasok.TryGetValue(id, out int eredeti) ? eredeti : foSzallitolevelId;
                tranzakcio["kapcsolt_id"] = ujTulaj;
                // The target header is found because the restored headers were added above. The
                // price check runs against the target's own header because it may carry a
                // different general discount.
                MegorizAktualisArat(tranzakcio, fejlecek.Rows.Find(ujTulaj)!);
            }
            adatbazisMentes();
            return SzallitolevelOsszevonasiEredmeny.SzetvalasztasiSiker();
        }
        catch (Exception hiba)
        {
            VisszaallitSzetvalasztast(vegrehajtottFejlecMentes, ujonLetrehozottFejlecek);
            return SzallitolevelOsszevonasiEredmeny.Hiba(hiba.Message, SzallitolevelOsszevonasiUzenetTipus.Hiba, penzugyBizonytalan);
        }
    }

    internal static SzallitolevelOsszevonasiEredmeny Szetvalaszt(
        DataSet? adatbazis,
        int szallitolevelId,
        IReadOnlyCollection<int> tranzakcioAzonositok,
        IReadOnlyCollection<int> nyitottSzallitolevelAzonositok,
        Action adatbazisMentes)
    {
        List<DataRowAllapotPillanatkep> vegrehajtottFejlecMentes = [];
        List<DataRow> ujonLetrehozottFejlecek = [];
        List<KulcsosDataRowAllapotPillanatkep> vegrehajtottSzamlaloMentes = [];
        bool penzugyBizonytalan = false;
        try
        {
            ArgumentNullException.ThrowIfNull(adatbazisMentes);
            DataRow eredetiFejlec = EllenorizSzetvalasztast(
                adatbazis, szallitolevelId, nyitottSzallitolevelAzonositok);
            // A null selection becomes an empty set, which the next check rejects.
            HashSet<int> kijelolt = new(tranzakcioAzonositok ?? Array.Empty<int>());
            List<DataRow> kapcsoltak = KapcsoltSorok(
                adatbazis!.Tables["tranzakciok"]!, [szallitolevelId]);
            List<DataRow> mozgatando = kapcsoltak.Where(sor => kijelolt.Contains(Convert.ToInt32(sor["tranzakcio_id"]))).ToList();
            // The check rejects an empty selection and any selected id that is not a transaction
            // of this header. It also rejects selecting all of them: with 5 transactions,
            // selecting 2 moves 2 and keeps 3, but selecting 5 would leave the original empty.
            if (kijelolt.Count == 0 || mozgatando.Count != kijelolt.Count || mozgatando.Count == kapcsoltak.Count)
                throw new InvalidOperationException("Jelöld ki az új szállítólevél tételeit; mindkét szállítólevélen maradjon legalább egy tétel.");
            // Transactions are grouped by BizonylatSorAzonosito, and a group that is only partly
            // selected rejects the split, so every part of a displayed line moves together.
            if (kapcsoltak.GroupBy(SzallitolevelBizonylatKezelo.BizonylatSorAzonosito).Any(csoport => csoport.Any(mozgatando.Contains) && !csoport.All(mozgatando.Contains)))
                throw new InvalidOperationException("Egy megjelenített tétel minden részét együtt kell áthelyezni.");
            if (mozgatando.Any(sor => sor.IsNull("idopont"))) throw new InvalidOperationException("A kiválasztott tételek között dátum nélküli tétel van.");
            // The earliest date among the moved transactions, time dropped, becomes the new
            // header's creation date and the date used for the document-number counter.
            DateTime datum = mozgatando.Min(sor => Convert.ToDateTime(sor["idopont"])).Date;
            DataTable fejlecek = eredetiFejlec.Table!;
            DataTable szamlalok = adatbazis.Tables["id_szamlalok"]!;
            int ujAzonosito = IdSzamlaloKezelo.KovetkezoId(
                szamlalok, "szallitolevel_id", fejlecek, "szallitolevel_id");
            // Two counter rows are snapshotted, the id counter and the date-keyed sequence
            // counter, so rollback restores both.
            vegrehajtottSzamlaloMentes.Add(DataRowAllapotKezelo.RogzitKulcsosSort(
                szamlalok, "szallitolevel_id"));
            vegrehajtottSzamlaloMentes.Add(DataRowAllapotKezelo.RogzitKulcsosSort(
                szamlalok, BizonylatSorszamKezelo.SzamlaloKulcs("szallitolevel_sorszam", datum)));
            vegrehajtottFejlecMentes.AddRange(mozgatando.Select(DataRowAllapotKezelo.Rogzit));
            DataRow ujFejlec = fejlecek.NewRow();
            // The new header starts as a copy of the original, inheriting its partner and all
            // other columns, and then gets its own id and date.
            ujFejlec.ItemArray = (object[])eredetiFejlec.ItemArray.Clone();
            ujFejlec["szallitolevel_id"] = ujAzonosito;
            ujFejlec["letrehozva"] = datum;
            // The new header did not come from a merge, so it carries no merge history.
            ujFejlec["osszevonas_elozmeny_json"] = DBNull.Value;
            RogzitoSzemelyKezelo.Rair(ujFejlec);
            penzugyBizonytalan = true;
            // The id counter is moved past the id just taken.
            IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "szallitolevel_id", ujAzonosito + 1);
            // A document number with prefix "SL" is reserved for the chosen date.
            ujFejlec["bizonylatszam"] = BizonylatSorszamKezelo.FoglalKovetkezo(szamlalok, fejlecek, "szallitolevel_sorszam", "SL", datum, "bizonylatszam");
            // The row is recorded for rollback before it is added to the table.
            ujonLetrehozottFejlecek.Add(ujFejlec);
            fejlecek.Rows.Add(ujFejlec);
            // Only the selected transactions are repointed; the rest stay on the original header.
            foreach (DataRow tranzakcio in mozgatando) tranzakcio["kapcsolt_id"] = ujAzonosito;
            adatbazisMentes();
            return SzallitolevelOsszevonasiEredmeny.SzetvalasztasiSiker();
        }
        catch (Exception hiba)
        {
            VisszaallitSzetvalasztast(vegrehajtottFejlecMentes, ujonLetrehozottFejlecek);
            // The counters are restored after the rows, which puts both back to their snapshotted
            // state.
            foreach (KulcsosDataRowAllapotPillanatkep szamlalo in vegrehajtottSzamlaloMentes) DataRowAllapotKezelo.Visszaallit(szamlalo);
            return SzallitolevelOsszevonasiEredmeny.Hiba(hiba.Message, SzallitolevelOsszevonasiUzenetTipus.Hiba, penzugyBizonytalan);
        }
    }

    /// <summary>
    /// Shared precondition for undoing and splitting. The header must exist, have no payment
    /// history, not be closed or linked to a receipt or invoice, and not be open. Any failed
    /// condition throws InvalidOperationException, which the callers' catch blocks turn into an
    /// error result.
    /// </summary>
    private static DataRow EllenorizSzetvalasztast(DataSet? adatbazis, int id, IReadOnlyCollection<int> nyitottak)
    {
        DataRow foFejlec = adatbazis?.Tables["szallitolevelek"]?.Rows.Find(id) ?? throw new InvalidOperationException("A szállítólevél már nem található.");
        if (SzallitolevelBefizetesTarolo.VanElozmeny(adatbazis, id)) throw new InvalidOperationException("Befizetési előzmény mellett a szállítólevél nem választható szét: a befizetés tételekre osztása nem egyértelmű.");
        if (Bizonylatolt(foFejlec)) throw new InvalidOperationException("Nyugtázott vagy számlázott szállítólevél nem választható szét.");
        if (nyitottak is not null && nyitottak.Contains(id)) throw new InvalidOperationException("Előbb tedd félre a szállítólevél nyitott munkalapját.");
        return foFejlec;
    }

    /// <summary>
    /// True when lezart is true or when nyugta_id or szamla_id is set; a null lezart counts as not
    /// closed.
    /// </summary>
    private static bool Bizonylatolt(DataRow sor)
        => !(sor.IsNull("lezart") || !Convert.ToBoolean(sor["lezart"]))
           || !sor.IsNull("nyugta_id") || !sor.IsNull("szamla_id");

    /// <summary>
    /// Compares the item's current gross unit price with what KedvezmenyesBruttoEgysegar gives for
    /// its original price and the header's general discount, and marks the item individually
    /// discounted when they differ. That way the current price is kept under the new header. A
    /// missing original price falls back to the current one, and a missing discount counts as 0.
    /// </summary>
    private static void MegorizAktualisArat(DataRow tetel, DataRow fejlec)
    {
        // Items already marked individual, or items without a price, are left untouched.
        if (!tetel.IsNull("kedvezmeny_egyedi") && Convert.ToBoolean(tetel["kedvezmeny_egyedi"]) ||
            tetel.IsNull("brutto_egysegar")) return;
        decimal aktualis = Convert.ToDecimal(tetel["brutto_egysegar"]);
        decimal eredeti = tetel.IsNull("eredeti_brutto_egysegar") ? aktualis : Convert.ToDecimal(tetel["eredeti_brutto_egysegar"]);
        decimal kedvezmeny = fejlec.IsNull("altalanos_kedvezmeny_szazalek") ? 0m : Convert.ToDecimal(fejlec["altalanos_kedvezmeny_szazalek"]);
        if (MunkalapUzletiLogika.KedvezmenyesBruttoEgysegar(eredeti, kedvezmeny) != aktualis) tetel["kedvezmeny_egyedi"] = true;
    }

    /// <summary>
    /// Added headers are removed first, and then every snapshotted row is restored to its recorded
    /// state.
    /// </summary>
    private static void VisszaallitSzetvalasztast(IEnumerable<DataRowAllapotPillanatkep> eredetiSorok, IEnumerable<DataRow> ujFejlecek)
    {
        foreach (DataRow fejlec in ujFejlecek) DataRowAllapotKezelo.EltavolitMuveletSor(fejlec);
        foreach (DataRowAllapotPillanatkep sor in eredetiSorok) DataRowAllapotKezelo.Visszaallit(sor);
    }
}
