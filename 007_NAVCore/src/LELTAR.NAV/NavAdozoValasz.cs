/*
 * Immutable record of a JSON payload, its download time, request identifier and optional date.
 */
using System.Text.Json;

namespace LELTAR.NAV;

public sealed record NavAdozoValasz(
    JsonElement Adat,
    DateTimeOffset Letoltve,
    string KeresAzonosito,
    DateOnly? Zaronap
);
