/*
 * A record for one selected item: its index, product id, document timestamp and expanded flag.
 */
using LELTAR.NAV;

namespace LELTAR_WPF;

internal sealed record NavBejovoBevetelezesiTetelKijeloles(
    int Index,
    int TermekId,
    DateTime BizonylatModositva,
    bool Kibontva,
    int? NavPotoltSorszam = null,
    int? NavJavitottIndex = null);
