/*
 * Holds what one HTML page yielded: its page type, the product observations and links taken from
 * it, and any errors recorded as diagnostics.
 */
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraHtmlEredmeny(
    LorritraOldalTipus Tipus,
    IReadOnlyList<LorritraTermekMegfigyeles> Termekek,
    IReadOnlyList<LorritraHivatkozas> Hivatkozasok,
    IReadOnlyList<LorritraDiagnosztika> Hibak);
