/*
 * Holds a licence server reply. Every field except the HTTP status is optional.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace LELTAR_WPF.Licenc;

internal sealed record LicencValasz(
    HttpStatusCode Statusz,
    Guid? AktivalasId = null,
    string? GepToken = null,
    string? Token = null,
    string? SzerverKod = null,
    string? KeresAzonosito = null,
    DateTimeOffset? UjraprobalhatoUtc = null,
    DateTimeOffset? SzerverUtc = null)
{
    /// <summary>
    /// Only the status name appears, never the token fields.
    /// </summary>
    public override string ToString() => Statusz.ToString();
}
