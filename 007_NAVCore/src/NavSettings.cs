/*
 * Mutable settings holder with five string credentials defaulting to empty, plus a check that all
 * five are filled.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LELTAR.NAV;

sealed class NavSettings {

    public string TaxNumber { get; set; } = "";
    public string TechnicalUser { get; set; } = "";
    public string Password { get; set; } = "";
    public string SigningKey { get; set; } = "";
    public string ExchangeKey { get; set; } = "";

    /// <summary>
    /// False as soon as any one of the five values is null, empty or whitespace only, so partly
    /// filled settings never count as complete.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(TaxNumber) &&
        !string.IsNullOrWhiteSpace(TechnicalUser) &&
        !string.IsNullOrWhiteSpace(Password) &&
        !string.IsNullOrWhiteSpace(SigningKey) &&
        !string.IsNullOrWhiteSpace(ExchangeKey);

}
