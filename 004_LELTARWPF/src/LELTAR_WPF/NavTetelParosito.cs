/*
 * Pairs incoming rows (the `bal` array of `NavBejovoTetelSor`) with local rows (the `jobb` array
 * of `BevetelezesTetelElem`) in staged passes, each emitting `NavTetelPar` records tagged with the
 * `NavTetelEgyezes` kind that produced them. `Egyeztet` drives the sequence: fee pairs from
 * `DijParok`, then barcode, item-code and ordinal matching in `Parok`, then the
 * `NavMentettForrasParosito` supplements, then, depending on its flags, amount-based,
 * merged-historic and linked pairs. Each stage rebuilds taken left and right index sets from the
 * pairs so far and only looks at free rows. Most stages accept a candidate only when it is the
 * sole candidate on both sides, via `Jeloltek`/`EgyediJelolt` or `EgyertelmuParok`. `Jelol`
 * finally copies each pair's kind onto both rows.
 */
using System.Data;
using LELTAR.NAV;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal static class NavTetelParosito
{
  /// <summary>
  /// Sentinel from `EgyediJelolt` when none of a row's codes is found; real indices are never
  /// negative, so the sentinels cannot collide with them.
  /// </summary>
  private const int NincsJelolt = -1;
  /// <summary>
  /// Ambiguity sentinel: either a code belongs to several target rows, or one source row's codes
  /// point at different targets.
  /// </summary>
  private const int TobbJelolt = -2;
  /// <summary>
  /// Codes are compared ordinally ignoring case, so "ab12" and "AB12" are one key in every index
  /// and lookup here.
  /// </summary>
  private static readonly StringComparer KodOsszehasonlito = StringComparer.OrdinalIgnoreCase;

  internal static IReadOnlyList<NavTetelPar> Parok(
      NavBejovoTetelSor[] bal,
      BevetelezesTetelElem[] jobb,
      bool azonosForras,
      bool arOsszevetheto,
      IReadOnlyList<NavTetelPar> dijParok,
      bool piszkozatKotese = false)
  {
    // The result starts with the fee pairs, and the match arrays are seeded from them, so the
    // passes below treat fee-paired rows as taken.
    List<NavTetelPar> eredmeny = new(dijParok);
    NavTetelEgyezes[] balEgyezes = new NavTetelEgyezes[bal.Length];
    NavTetelEgyezes[] jobbEgyezes = new NavTetelEgyezes[jobb.Length];
    foreach (NavTetelPar pár in dijParok)
      balEgyezes[pár.Bal] = jobbEgyezes[pár.Jobb] = pár.Egyezes;

    if (bal.Length > 0 && jobb.Length > 0)
    {
      // Left rows that are already paired or have `Jelleg` "SERVICE" contribute no barcodes, and
      // right rows with `TermekId` <= 0 contribute none, so neither kind can become a candidate.
      IReadOnlyList<string>[] balKodok = bal.Select((row, i) =>
          balEgyezes[i] != NavTetelEgyezes.Nincs || row.Tetel.Jelleg == "SERVICE" ? Array.Empty<string>() : row.Vonalkodok).ToArray();
      IReadOnlyList<string>[] jobbKodok = jobb.Select(row =>
          row.TermekId <= 0 ? Array.Empty<string>() : row.NavVonalkodok).ToArray();

      // Candidates are computed in both directions and a pair needs agreement. Example: left 3's
      // codes all lead to right 5 and right 5's lead to left 3, giving (3,5); if right 5 also
      // shared a code with left 7, `jobbJelolt[5]` would be `TobbJelolt` and no pair would form.
      int[] balJelolt = Jeloltek(balKodok, jobbKodok);
      int[] jobbJelolt = Jeloltek(jobbKodok, balKodok);

      for (int i = 0; i < bal.Length; i++)
      {
        int j = balJelolt[i];
        // The j >= 0 test rejects both sentinels.
        if (j >= 0 && jobbJelolt[j] == i)
        {
          balEgyezes[i] = jobbEgyezes[j] = NavTetelEgyezes.Vonalkod;
          eredmeny.Add(new NavTetelPar(i, j, NavTetelEgyezes.Vonalkod));
        }
      }

      int[]? balCikkJelolt = null;
      int[]? jobbCikkJelolt = null;
      if (azonosForras)
      {
        // These lists are built after the barcode pass, so rows just paired by barcode contribute
        // no item codes.
        IReadOnlyList<string>[] balCikkszámok = bal.Select((row, i) =>
            balEgyezes[i] != NavTetelEgyezes.Nincs || row.Tetel.Jelleg == "SERVICE" ? Array.Empty<string>() : row.Cikkszamok).ToArray();
        IReadOnlyList<string>[] jobbCikkszámok = jobb.Select((row, i) =>
            row.TermekId <= 0 || jobbEgyezes[i] != NavTetelEgyezes.Nincs ? Array.Empty<string>() : row.NavCikkszamok).ToArray();
        balCikkJelolt = Jeloltek(balCikkszámok, jobbCikkszámok);
        jobbCikkJelolt = Jeloltek(jobbCikkszámok, balCikkszámok);

        for (int i = 0; i < bal.Length; i++)
        {
          int jobbIndex = balCikkJelolt[i];
          // Besides mutual uniqueness, the pair needs either no barcode candidate on either side,
          // or at least one raw barcode string shared by the two rows. A conflicting or ambiguous
          // barcode result therefore blocks the item-code pair.
          if (jobbIndex >= 0 && jobbCikkJelolt[jobbIndex] == i && jobbEgyezes[jobbIndex] == NavTetelEgyezes.Nincs
              && (balJelolt[i] == NavTetelParosito.NincsJelolt && jobbJelolt[jobbIndex] == NavTetelParosito.NincsJelolt
                  || balKodok[i].Intersect(jobbKodok[jobbIndex], KodOsszehasonlito).Any()))
          {
            balEgyezes[i] = jobbEgyezes[jobbIndex] = NavTetelEgyezes.Cikkszam;
            eredmeny.Add(new NavTetelPar(i, jobbIndex, NavTetelEgyezes.Cikkszam));
          }
        }

        // This pass reaches rows whose item codes were ambiguous in `Jeloltek` and filters their
        // candidates through `NavMasodikSzintKezelo.TetelAkadaly`.
        if (arOsszevetheto)
        {
          // Maps each normalized item code to every right row still free after the pass above;
          // empty normalized codes are dropped.
          ILookup<string, int> cikkszámJeloltek = jobbCikkszámok
              .SelectMany((kodok, index) => jobbEgyezes[index] != NavTetelEgyezes.Nincs ? Enumerable.Empty<(string kod, int index)>() : kodok.Select(kod => (kod: LELTAR.Shared.VonalkodKezelo.Normalizal(kod), index)))
              .Where(p => p.kod.Length > 0).ToLookup(p => p.kod, p => p.index, KodOsszehasonlito);
          List<(int balIndex, int jobbIndex)> azonosCikkszámok = [];
          for (int balIndex = 0; balIndex < bal.Length; balIndex++)
          {
            // The `!` holds because this branch only runs when `azonosForras` set `balCikkJelolt`.
            // Left rows with no item-code hit at all are skipped, while single and ambiguous hits
            // both go on.
            if (balEgyezes[balIndex] != NavTetelEgyezes.Nincs || balCikkJelolt![balIndex] == NincsJelolt)
              continue;
            // A left row's codes are normalized and deduplicated, expanded to every right row
            // sharing any of them, and each right index is taken once in ascending order.
            foreach (int jobbIndex in balCikkszámok[balIndex].Select(LELTAR.Shared.VonalkodKezelo.Normalizal).ToHashSet(KodOsszehasonlito)
                .SelectMany(kod => cikkszámJeloltek[kod])
                .Distinct().OrderBy(index => index))
            {
              // The same barcode condition as the item-code pass applies, and `TetelAkadaly` must
              // also return null for the candidate to be kept.
              if ((balJelolt[balIndex] == NavTetelParosito.NincsJelolt && jobbJelolt[jobbIndex] == NavTetelParosito.NincsJelolt
                      || balKodok[balIndex].Intersect(jobbKodok[jobbIndex], KodOsszehasonlito).Any())
                  && NavMasodikSzintKezelo.TetelAkadaly(
                      bal[balIndex],
                      jobb[jobbIndex],
                      NavTetelEgyezes.Cikkszam,
                      (bal[balIndex].KedvezmenyOsszeg, bal[balIndex].KedvezmenyArany),
                      true) is null)
                azonosCikkszámok.Add((balIndex, jobbIndex));
            }
          }

          ILookup<int, (int balIndex, int jobbIndex)> balDarab = azonosCikkszámok.ToLookup(p => p.balIndex);
          ILookup<int, (int balIndex, int jobbIndex)> jobbDarab = azonosCikkszámok.ToLookup(p => p.jobbIndex);
          // Only candidates that are the sole one for both their left and their right index become
          // pairs. Example: (1,4),(1,6),(2,6) yields nothing, because left 1 has two candidates
          // and right 6 has two.
          foreach ((int balIndex, int jobbIndex) in azonosCikkszámok.Where(p => balDarab[p.balIndex].Count() == 1 && jobbDarab[p.jobbIndex].Count() == 1))
          {
            balEgyezes[balIndex] = jobbEgyezes[jobbIndex] = NavTetelEgyezes.Cikkszam;
            eredmeny.Add(new NavTetelPar(balIndex, jobbIndex, NavTetelEgyezes.Cikkszam));
          }
        }
      }
    }

    // Drops pairs, fee pairs included, whose right row carries a `NavPotoltSorszam` different from
    // the left row's `Sorszam`; right rows without that value keep their pairs.
    eredmeny.RemoveAll(p => jobb[p.Jobb].NavPotoltSorszam is int s && s != bal[p.Bal].Tetel.Sorszam);
    if (!piszkozatKotese)
      return eredmeny;

    // Only left indices count as taken here; right indices are not checked before adding
    // `Piszkozat` pairs.
    HashSet<int> foglaltBal = eredmeny.Select(p => p.Bal).ToHashSet();
    // Groups right indices by `NavPotoltSorszam`, leaving out rows without one.
    ILookup<int, int> sorszamok = jobb
        .Select((s, j) => (sorszam: s.NavPotoltSorszam, jobb: j))
        .Where(p => p.sorszam.HasValue)
        .ToLookup(p => p.sorszam!.Value, p => p.jobb);
    for (int balIndex = 0; balIndex < bal.Length; balIndex++)
    {
      var jelöltek = sorszamok[bal[balIndex].Tetel.Sorszam];
      // Example: if two right rows carry ordinal 7, a free left row with `Sorszam` 7 gets no pair;
      // with exactly one such row it is paired.
      if (!foglaltBal.Contains(balIndex) && jelöltek.Count() == 1)
        eredmeny.Add(new NavTetelPar(balIndex, jelöltek.Single(), NavTetelEgyezes.Piszkozat));
    }
    return eredmeny;
  }

  internal static IReadOnlyList<NavTetelPar> Egyeztet(
      NavBejovoSzamla szamla,
      int? koteg,
      NavBejovoTetelSor[] bal,
      BevetelezesTetelElem[] jobb,
      bool azonosForras,
      bool arOsszevetheto,
      NavBevetelezesKapcsolat kapcsolat,
      IReadOnlyCollection<int> kihagyottIndexek,
      bool piszkozatKotese = false,
      bool tortenetiArKerekites = false,
      ILookup<string, int>? tortenetiVonalkodok = null)
  {
    // Fee pairing is skipped entirely unless prices are comparable.
    NavTetelPar[] dijParok = arOsszevetheto ? DijParok(szamla, koteg, bal, jobb) : [];
    IReadOnlyList<NavTetelPar> párok = Parok(bal, jobb, azonosForras, arOsszevetheto, dijParok, piszkozatKotese);
    párok = NavMentettForrasParosito.Kiegeszit(szamla, koteg, bal, jobb, párok);
    párok = NavMentettForrasParosito.KeziParokkalKiegeszit(bal, jobb, párok, kapcsolat);
    // With no skip collection and both historic options off, the pairs from the first four stages
    // are the result.
    if (kihagyottIndexek is null && !tortenetiArKerekites && tortenetiVonalkodok is null)
      return párok;

    párok = KiegeszitOsszegAlapuParokkal(
        bal, jobb, párok, kihagyottIndexek, tortenetiArKerekites, tortenetiVonalkodok);
    // The linked-row pass needs `kapcsolat`, `azonosForras`, historic rounding, a skip collection
    // and `TortenetiHuf` all true. Merged historic groups are added before it, and only when the
    // skip collection is empty.
    if (kapcsolat is not null && azonosForras && tortenetiArKerekites
        && kihagyottIndexek is not null
        && NavMasodikSzintKezelo.TortenetiHuf(szamla))
    {
      if (kihagyottIndexek.Count == 0)
        párok = KiegeszitOsszevontTortenetiSorokkal(bal, jobb, párok);

      return KiegeszitKapcsoltTetelparokkal(bal, jobb, párok, kihagyottIndexek);
    }
    return párok;
  }

  /// <summary>
  /// Strips the part up to the first '-' or '.'. A '-' after the first character always qualifies;
  /// a '.' qualifies only with all-digit text before it and at least four digits after it.
  /// Examples: "AB-1234" gives "1234", "12.34567" gives "34567", while "12.345", "X.12345" and
  /// "-123" are dropped. Results are trimmed, and empty ones are dropped.
  /// </summary>
  internal static IEnumerable<string> ElotagNelkul(IEnumerable<string> kodok)
      => kodok.Select(k => (k, index: k.IndexOfAny(['-', '.'])))
          .Where(k => k.index > 0 && (k.k[k.index] == '-'
              || (k.k[..k.index].All(char.IsDigit) && k.k[(k.index + 1)..].Length >= 4 && k.k[(k.index + 1)..].All(char.IsDigit))))
          .Select(k => k.k[(k.index + 1)..].Trim())
          .Where(k => k.Length > 0);

  /// <summary>
  /// Pairs remaining left rows with free right rows that have a product, are not `NavMentetlen`,
  /// and have a frozen net value. There are three routes: exact net value, the saw-blade quantity
  /// check, and prefix-stripped item codes. Candidates from all routes are pooled and only
  /// unambiguous ones are kept.
  /// </summary>
  private static IReadOnlyList<NavTetelPar> KiegeszitKapcsoltTetelparokkal(
      NavBejovoTetelSor[] bal,
      BevetelezesTetelElem[] jobb,
      IReadOnlyList<NavTetelPar> parok,
      IReadOnlyCollection<int> kihagyott)
  {
    // Skipped left indices count as taken.
    HashSet<int> foglaltBal = parok.Select(p => p.Bal).Concat(kihagyott).ToHashSet();
    HashSet<int> foglaltJobb = parok.Select(p => p.Jobb).ToHashSet();
    (BevetelezesTetelElem sor, int j)[] helyiek = jobb.Select((sor, j) => (sor, j))
        .Where(x => !foglaltJobb.Contains(x.j) && x.sor.TermekId > 0 && !x.sor.NavMentetlen
            && x.sor.BefagyasztottNettoErtek.HasValue)
        .ToArray();
    ILookup<decimal?, (BevetelezesTetelElem sor, int j)> nettóHelyi = helyiek.ToLookup(x => x.sor.BefagyasztottNettoErtek);
    ILookup<decimal, (BevetelezesTetelElem sor, int j)> mennyiségHelyi =
        helyiek.ToLookup(x => x.sor.Mennyiseg);
    ILookup<string, (BevetelezesTetelElem sor, int j)> kodSzerint = helyiek
        .SelectMany(x => x.sor.NavCikkszamok.Select(k => (kulcs: k, x)))
        .ToLookup(x => x.kulcs, x => x.x, KodOsszehasonlito);
    // Built from all right rows, paired ones included, so a left row with any item code present
    // anywhere on the right never takes the prefix route.
    HashSet<string> helyiCikkkodok = jobb.SelectMany(x => x.NavCikkszamok).ToHashSet(KodOsszehasonlito);
    // Used to skip left rows whose `Sorszam` occurs more than once.
    ILookup<int, NavBejovoTetelSor> sorszamok = bal.ToLookup(s => s.Tetel.Sorszam);
    List<NavTetelPar> kiegészítés = [];
    for (int i = 0; i < bal.Length; i++)
    {
      NavBejovoTetelSor sor = bal[i];
      NavBejovoTetel t = sor.Tetel;
      // Further skips: rows with barcodes, rows with a header fee type, and rows whose
      // `NettoOsszeg` is null or not positive.
      if (foglaltBal.Contains(i) || t.Sorszam <= 0 || sorszamok[t.Sorszam].Count() != 1
          || t.Jelleg == "SERVICE" || sor.Vonalkodok.Count > 0 || NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(t) is not null
          || t.NettoOsszeg is not > 0m)
        continue;

      (decimal? kedvSzöveg, decimal? kedvArány) kedv = (sor.KedvezmenyOsszeg, sor.KedvezmenyArany);
      // Rows without item codes are matched on a right frozen net value exactly equal to
      // `NettoOsszeg`, then confirmed by `PontosKiszerelesEgyezik`.
      if (sor.Cikkszamok.Count == 0)
      {
        foreach ((BevetelezesTetelElem ajánlatSor, int jobbIndex) in nettóHelyi[t.NettoOsszeg]
            .Where(x => NavMasodikSzintKezelo.PontosKiszerelesEgyezik(t, x.sor, (sor.KedvezmenyOsszeg, sor.KedvezmenyArany))))
          kiegészítés.Add(new NavTetelPar(i, jobbIndex, NavTetelEgyezes.PontosKiszereles));
        // Rows with a positive quantity whose name contains "körfűrészlap" are also tried against
        // right rows of equal quantity via `IgazoltFureszlapPar`.
        if (t.Mennyiseg is > 0m && t.Nev?.Contains("körfűrészlap", StringComparison.OrdinalIgnoreCase) == true)
        {
          foreach ((BevetelezesTetelElem ajánlatSor, int jobbIndex) in mennyiségHelyi[t.Mennyiseg.Value]
              .Where(x => NavMasodikSzintKezelo.IgazoltFureszlapPar(sor, x.sor)))
            kiegészítés.Add(new NavTetelPar(i, jobbIndex, NavTetelEgyezes.IgazoltFureszlap));
        }
      }
      else if (!sor.Cikkszamok.Any(helyiCikkkodok.Contains))
      {
        // Left rows whose item codes all miss the right side are retried with `ElotagNelkul`
        // codes; each right row is tested at most once per left row.
        foreach ((BevetelezesTetelElem ajánlatSor, int jobbIndex) in ElotagNelkul(sor.Cikkszamok)
            .SelectMany(k => kodSzerint[k])
            .DistinctBy(x => x.j)
            .Where(x => NavMasodikSzintKezelo.ElotagosTetelEgyezik(sor, x.sor, kedv)))
          kiegészítés.Add(new NavTetelPar(
              i, jobbIndex, NavTetelEgyezes.ElotagosCikkszam));
      }
    }
    // Duplicate (left, right) candidates from different routes collapse first, so one pair found
    // twice does not count as ambiguous.
    return parok.Concat(EgyertelmuParok(kiegészítés.DistinctBy(p => (p.Bal, p.Jobb)))).ToArray();
  }

  /// <summary>
  /// Matches one right row to a group of several left rows that share an item code and the same
  /// `Egysegar`, when `TortenetiCsoportEgyezik` accepts the group.
  /// </summary>
  private static IReadOnlyList<NavTetelPar> KiegeszitOsszevontTortenetiSorokkal(
      NavBejovoTetelSor[] bal,
      BevetelezesTetelElem[] jobb,
      IReadOnlyList<NavTetelPar> parok)
  {
    HashSet<int> foglaltBal = parok.Select(p => p.Bal).ToHashSet();
    HashSet<int> foglaltJobb = parok.Select(p => p.Jobb).ToHashSet();
    ILookup<int, NavBejovoTetelSor> sorszamok = bal.ToLookup(s => s.Tetel.Sorszam);
    // Indexes the item codes of free left rows with a unique positive `Sorszam`; a row's codes are
    // deduplicated so it appears once per code.
    ILookup<string, int> kodSzerint = bal
        .Select((sor, index) => (sor, index))
        .Where(r => !foglaltBal.Contains(r.index) && r.sor.Tetel.Sorszam > 0
            && sorszamok[r.sor.Tetel.Sorszam].Count() == 1)
        #pragma warning disable CS8619
        .SelectMany(r => r.sor.Cikkszamok.Distinct(KodOsszehasonlito).Select(kod => (kod, r.index)))
        .ToLookup(r => r.kod, r => r.index, KodOsszehasonlito);
    List<(int[] Indexek, int Jobb)> osszevontCsoportok = [];
    for (int jobbIndex = 0; jobbIndex < jobb.Length; jobbIndex++)
    {
      if (foglaltJobb.Contains(jobbIndex) || jobb[jobbIndex].TermekId <= 0)
        continue;

      // For each code of the right row, the left rows carrying it are split by `Egysegar`, and
      // each split is one candidate group.
      var jelöltek = jobb[jobbIndex].NavCikkszamok.Distinct(KodOsszehasonlito)
          .SelectMany(kod => kodSzerint[kod].GroupBy(i => bal[i].Tetel.Egysegar));
      List<int[]> csoportok = [];
      foreach (var csoport in jelöltek)
      {
        int[] indexek = csoport.ToArray();
        // The same group reached through a second code is tested only once.
        if (csoportok.Any(masik => masik.SequenceEqual(indexek)))
          continue;
        if (NavMasodikSzintKezelo.TortenetiCsoportEgyezik(indexek.Select(i => bal[i]).ToArray(), jobb[jobbIndex]))
        {
          csoportok.Add(indexek);
          osszevontCsoportok.Add((indexek, jobbIndex));
        }
      }
    }

    // A left index in more than one accepted group, or a right row with more than one accepted
    // group, discards every group involved.
    ILookup<int, int> balTalalatok = osszevontCsoportok.SelectMany(c => c.Indexek).ToLookup(i => i);
    ILookup<int, (int[] Indexek, int Jobb)> jobbTalalatok = osszevontCsoportok.ToLookup(c => c.Jobb);
    // Example: group {2,5} alone on right 8 yields (2,8) and (5,8), so here one right index may
    // appear in several pairs.
    List<NavTetelPar> hozzáadandó = osszevontCsoportok
        .Where(c => jobbTalalatok[c.Jobb].Count() == 1 && c.Indexek.All(i => balTalalatok[i].Count() == 1))
        .SelectMany(c => c.Indexek.Select(i => new NavTetelPar(i, c.Jobb, NavTetelEgyezes.TortenetiSorosszevonas)))
        .ToList();
    return parok.Concat(hozzáadandó).ToArray();
  }

  /// <summary>
  /// Right rows with `TermekId` 0 are the fee rows; every (left, fee) combination for which
  /// `Osszetartozik` holds is a candidate, and only unambiguous ones are kept.
  /// </summary>
  private static NavTetelPar[] DijParok(NavBejovoSzamla? szamla, int? koteg, NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
  {
    (BevetelezesTetelElem sor, int i)[] dijak = jobb.Select((sor, i) => (sor, i)).Where(x => x.sor.TermekId == 0).ToArray();
    List<NavTetelPar> parok = EgyertelmuParok(
        from sor in bal.Select((sor, i) => (sor, i))
        from d in dijak
        where NavBevetelezesKoltsegPotlasKezelo.Osszetartozik(szamla, sor.sor.Tetel, d.sor, koteg)
        select new NavTetelPar(sor.i, d.i, NavTetelEgyezes.Dij)).ToList();

    // Left rows whose header fee type is `Szallitas`.
    var márParosítottak = bal.Select((sor, index) => (Sor: sor.Tetel, index))
        .Where(s => NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(s.Sor) == NavKoltsegMezo.Szallitas)
        .ToArray();
    LELTAR.Shared.BevetelezesNavDijForras? fuvar = szamla is null
        ? null
        : NavBevetelezesKoltsegPotlasKezelo.KiegyenlitettFuvardijForras(
            szamla, márParosítottak.Select(s => s.Sor).ToArray(), koteg);
    // This fallback runs only when a settled source is found and none of those `Szallitas` rows
    // was paired above.
    if (fuvar is not null && !márParosítottak.Any(s => parok.Any(p => p.Bal == s.index)))
    {
      (BevetelezesTetelElem sor, int i)[] helyi = dijak
          .Where(d => d.sor.NavForrasKulcs == fuvar.Kulcs
              && NavBevetelezesKoltsegPotlasKezelo.KiegyenlitettFuvardijHelyiEgyezese(fuvar, d.sor)
              && !parok.Any(p => p.Jobb == d.i))
          .Take(2).ToArray();
      // `Take(2)` is enough to tell one match from several; with exactly one free matching fee
      // row, every `Szallitas` left row is paired to it, so they may share one right index.
      if (helyi.Length == 1)
        parok.AddRange(márParosítottak.Select(s => new NavTetelPar(s.index, helyi[0].i, NavTetelEgyezes.Dij)));
    }
    return parok.ToArray();
  }

  /// <summary>
  /// Collects three kinds of candidates for free, uniquely numbered, non-"SERVICE", non-fee left
  /// rows that have both a quantity and a net amount: filler, rounded historic unit price, and unit
  /// price checked against historic codes.
  /// </summary>
  private static IReadOnlyList<NavTetelPar> KiegeszitOsszegAlapuParokkal(
      NavBejovoTetelSor[] bal,
      BevetelezesTetelElem[] jobb,
      IReadOnlyList<NavTetelPar> parok,
      IReadOnlyCollection<int> kihagyott,
      bool tortenetiArKerekites,
      ILookup<string, int>? tortenetiVonalkodok)
  {
    // Here `kihagyott` can be null, because `Egyeztet` reaches this method when a historic option
    // is on even without a skip collection.
    HashSet<int> foglaltBal = parok.Select(p => p.Bal).Concat(kihagyott ?? []).ToHashSet();
    HashSet<int> foglaltJobb = parok.Select(p => p.Jobb).ToHashSet();
    (BevetelezesTetelElem sor, int i)[] helyiek = jobb.Select((sor, i) => (sor, i))
        .Where(x => !foglaltJobb.Contains(x.i) && x.sor.TermekId > 0 && !x.sor.NavMentetlen)
        .ToArray();
    // Keyed by quantity and `Penzosszeg`-rounded net value, so left amounts are looked up after
    // the same rounding.
    ILookup<(decimal mennyiseg, decimal nettoOsszeg), (BevetelezesTetelElem sor, int i)> tomeges = helyiek.ToLookup(x => (
        x.sor.Mennyiseg,
        SzamitasiPontossag.Penzosszeg(x.sor.NettoErtek)));
    // Built only when a route that reads it can run; both readers are guarded by the same flags,
    // so the `null!` branch is never dereferenced.
    ILookup<(decimal mennyiseg, decimal nettoOsszeg), (BevetelezesTetelElem sor, int i)> egysegar =
        tortenetiArKerekites || tortenetiVonalkodok is not null
            ? helyiek.ToLookup(x => (x.sor.Mennyiseg, x.sor.NettoEgysegar))
            : null!;
    ILookup<string, int>? cikkszámIndex = tortenetiVonalkodok is null ? null : TortenetiCikkszamIndex(jobb);
    ILookup<int, NavBejovoTetelSor> sorszamok = bal.ToLookup(s => s.Tetel.Sorszam);
    List<NavTetelPar> kiegészítés = [];
    for (int i = 0; i < bal.Length; i++)
    {
      NavBejovoTetelSor bejövő = bal[i];
      NavBejovoTetel t = bejövő.Tetel;
      if (foglaltBal.Contains(i) || t.Sorszam <= 0 || sorszamok[t.Sorszam].Count() != 1
          || t.Jelleg == "SERVICE" || NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(t) is not null)
        continue;

      if (t.Mennyiseg is null || t.NettoOsszeg is null)
        continue;
      // The filler route runs only with a skip collection.
      if (kihagyott is not null)
        foreach ((BevetelezesTetelElem sor, int j) in tomeges[
            (t.Mennyiseg.Value, SzamitasiPontossag.Penzosszeg(t.NettoOsszeg.Value))])
          if (NavMasodikSzintKezelo.FillerreEgyezik(t, sor))
            kiegészítés.Add(new NavTetelPar(i, j, NavTetelEgyezes.FillerEgyezes));
      // The rounding route applies only when the left unit price changes under `Penzosszeg`, and
      // it looks for right rows priced at the rounded value.
      if (tortenetiArKerekites && t.Egysegar is { } válasz
          && válasz != SzamitasiPontossag.Penzosszeg(válasz))
        foreach ((BevetelezesTetelElem sor, int j) in egysegar[
            (t.Mennyiseg.Value, SzamitasiPontossag.Penzosszeg(válasz))])
          if (NavMasodikSzintKezelo.TortenetiEgysegarEgyezik(bejövő, sor) is not null)
            kiegészítés.Add(new NavTetelPar(i, j, NavTetelEgyezes.TortenetiEgysegar));
      // Right rows with the same quantity and exactly the same unit price must also have matching
      // frozen data, and no code of the left row may point at another product.
      if (tortenetiVonalkodok is not null && t.Egysegar is { } kereskedoAr && cikkszámIndex is not null)
        foreach ((BevetelezesTetelElem sor, int j) in egysegar[(t.Mennyiseg.Value, kereskedoAr)]
            .Where(x => BefagyasztottTermekAdatokEgyeznek(t, x.sor)
                && TortenetiKodokNemUtkoznek(bejövő, x.sor, tortenetiVonalkodok!, cikkszámIndex!)))
          if (NavMasodikSzintKezelo.TortenetiEgysegarEgyezik(bejövő, sor) is not null)
            kiegészítés.Add(new NavTetelPar(i, j, NavTetelEgyezes.TortenetiEgysegar));
    }

    return parok.Concat(EgyertelmuParok(kiegészítés.DistinctBy(p => (p.Bal, p.Jobb)))).ToArray();
  }

  /// <summary>
  /// Requires a right row with a product and all three frozen values, equal positive quantities,
  /// equal unit prices and equal trimmed names ignoring case. The unit price must be positive
  /// unless `nullaArEgyezhet` is set and `NullaErtekuSorok` holds; a blank left name always fails.
  /// </summary>
  internal static bool BefagyasztottTermekAdatokEgyeznek(
      NavBejovoTetel nav,
      BevetelezesTetelElem helyi,
      bool nullaArEgyezhet = false)
      => helyi.TermekId > 0 && helyi.BefagyasztottNettoErtek.HasValue
      && helyi.BefagyasztottAfaErtek.HasValue && helyi.BefagyasztottBruttoErtek.HasValue
      && nav.Mennyiseg is > 0m && nav.Mennyiseg == helyi.Mennyiseg
          && nav.Egysegar == helyi.NettoEgysegar
      && (nav.Egysegar is > 0m || nullaArEgyezhet && NullaErtekuSorok(nav, helyi))
      && !string.IsNullOrWhiteSpace(nav.Nev)
      && string.Equals(nav.Nev.Trim(), helyi.TermekNev?.Trim(), StringComparison.OrdinalIgnoreCase);

  private static bool NullaErtekuSorok(NavBejovoTetel nav, BevetelezesTetelElem helyi)
  {
    // Any nonzero unit price or frozen value fails at once, before the left amounts are completed.
    if (nav.Egysegar != 0m || helyi.BefagyasztottNettoErtek != 0m
        || helyi.BefagyasztottAfaErtek != 0m || helyi.BefagyasztottBruttoErtek != 0m)
      return false;
    // The left net, VAT and gross amounts, completed by `KiegeszitForrasOsszegeket` with the
    // reverse-charge flag, must all come out zero.
    ReszlegesBizonylatOsszegek normalizált = BizonylatOsszesito.KiegeszitForrasOsszegeket(
        nav.NettoOsszeg, nav.AfaOsszeg, nav.BruttoOsszeg, NavBevetelezesTermekPotlasKezelo.ForditottAfa(nav));
    return normalizált.Netto == 0m && normalizált.Afa == 0m && normalizált.Brutto == 0m;
  }

  internal static NavTetelPar[]? IgazoltTortenetiBizonylatParok(NavBejovoSzamla szamla, NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
  {
    // Positional pairing requires `TortenetiHuf`, at least two rows, equal lengths, and frozen
    // data matching at every position, with zero price allowed.
    if (!NavMasodikSzintKezelo.TortenetiHuf(szamla) || bal.Length < 2 || bal.Length != jobb.Length
        || !bal.Zip(jobb).All(p => BefagyasztottTermekAdatokEgyeznek(p.First.Tetel, p.Second, true)))
      return null;
    // Each position gets `TortenetiEgysegar` if that check succeeds, else `FillerEgyezes`, else
    // `Ar`.
    NavTetelPar[] parok = bal.Select((sor, i) => new NavTetelPar(i, i, NavMasodikSzintKezelo.TortenetiEgysegarEgyezik(sor, jobb[i]) is not null
        ? NavTetelEgyezes.TortenetiEgysegar
        : NavMasodikSzintKezelo.FillerreEgyezik(sor.Tetel, jobb[i])
            ? NavTetelEgyezes.FillerEgyezes
            : NavTetelEgyezes.Ar)).ToArray();
    // Returns the pairs only if the tolerance and total checks both pass; otherwise null, as for a
    // failed precondition.
    return NavMasodikSzintKezelo.TortenetiToleranciavalEgyezik(szamla, bal, jobb, parok)
        && NavMasodikSzintKezelo.EgyeznekAVegosszegek(szamla, bal, jobb, [], parok, false) ? parok : null;
  }

  /// <summary>
  /// Maps each normalized barcode read from the data set to the product ids that carry it.
  /// </summary>
  internal static ILookup<string, int> TortenetiVonalkodIndex(DataSet db)
      => NavBejovoVonalkodFelismero.OlvasVonalkodokat(db)
          .ToLookup(p => LELTAR.Shared.VonalkodKezelo.Normalizal(p.Kod), p => p.TermekId, KodOsszehasonlito);
  /// <summary>
  /// Maps each normalized item code of the right rows to their product ids, for
  /// `TortenetiKodokNemUtkoznek`.
  /// </summary>
  internal static ILookup<string, int> TortenetiCikkszamIndex(BevetelezesTetelElem[] sorok)
      => sorok.SelectMany(s => s.NavCikkszamok.Select(k => (kod: LELTAR.Shared.VonalkodKezelo.Normalizal(k), termekId: s.TermekId)))
          .ToLookup(p => p.kod, p => p.termekId, KodOsszehasonlito);
  /// <summary>
  /// True when every barcode and item code of the left row maps only to this right row's product or
  /// to nothing; unknown codes and empty lists never block.
  /// </summary>
  internal static bool TortenetiKodokNemUtkoznek(NavBejovoTetelSor bal, BevetelezesTetelElem jobb,
      ILookup<string, int> vonalkodok, ILookup<string, int> cikkszamok)
      => bal.Vonalkodok.All(k => vonalkodok[LELTAR.Shared.VonalkodKezelo.Normalizal(k)]
          .All(id => id == jobb.TermekId))
      && bal.Cikkszamok.All(k => cikkszamok[LELTAR.Shared.VonalkodKezelo.Normalizal(k)]
          .All(id => id == jobb.TermekId));

  /// <summary>
  /// Keeps a candidate only if it is the sole one for its left index and its right index occurs
  /// once among all candidates. Example: (1,4),(2,4),(3,5) keeps only (3,5).
  /// </summary>
  private static IEnumerable<NavTetelPar> EgyertelmuParok(IEnumerable<NavTetelPar> jeloltek)
  {
    ILookup<int, NavTetelPar> balról = jeloltek.ToLookup(p => p.Bal);
    ILookup<int, NavTetelPar> jobbrol = balról.SelectMany(p => p).ToLookup(p => p.Jobb);
    return balról.Where(p => p.Count() == 1).Select(p => p.Single())
        .Where(p => jobbrol[p.Jobb].Count() == 1);
  }

  /// <summary>
  /// Pairs are written in list order, so an index occurring in several pairs takes the last pair's
  /// kind; unpaired rows get the enum's default value.
  /// </summary>
  internal static void Jelol(
      NavBejovoTetelSor[] bal,
      BevetelezesTetelElem[] jobb,
      IReadOnlyList<NavTetelPar> parok)
  {
    NavTetelEgyezes[] balEgyezes = new NavTetelEgyezes[bal.Length];
    NavTetelEgyezes[] jobbEgyezes = new NavTetelEgyezes[jobb.Length];
    foreach (NavTetelPar p in parok)
      balEgyezes[p.Bal] = jobbEgyezes[p.Jobb] = p.Egyezes;
    for (int i = 0; i < bal.Length; i++)
      bal[i].Egyezes = balEgyezes[i];
    for (int i = 0; i < jobb.Length; i++)
      jobb[i].Egyezes = jobbEgyezes[i];
  }

  /// <summary>
  /// Maps each normalized target code to its target index, switching to `TobbJelolt` when two
  /// targets share it; a code repeated within one target keeps that target. Empty normalized codes
  /// are ignored.
  /// </summary>
  private static int[] Jeloltek(IReadOnlyList<string>[] forras, IReadOnlyList<string>[] cel)
  {
    Dictionary<string, int> index = new(KodOsszehasonlito);
    for (int i = 0; i < cel.Length; i++)
      foreach (string kod in cel[i])
      {
        string normal = LELTAR.Shared.VonalkodKezelo.Normalizal(kod);
        if (normal.Length > 0 && !index.TryAdd(normal, i) && index[normal] != i)
          index[normal] = TobbJelolt;
      }

    return forras.Select(codes => EgyediJelolt(codes, index)).ToArray();
  }

  /// <summary>
  /// Example: codes A→2 and B→2 give 2, A→2 and B→3 give `TobbJelolt`, and no hits give
  /// `NincsJelolt`; one ambiguous code ends the scan at once.
  /// </summary>
  private static int EgyediJelolt(IReadOnlyList<string> codes, Dictionary<string, int> index)
  {
    int jelolt = NincsJelolt;
    foreach (string kod in codes)
      if (index.TryGetValue(LELTAR.Shared.VonalkodKezelo.Normalizal(kod), out int siker))
      {
        if (siker == TobbJelolt || jelolt != NincsJelolt && jelolt != siker)
          return TobbJelolt;
        jelolt = siker;
      }

    return jelolt;
  }
}
