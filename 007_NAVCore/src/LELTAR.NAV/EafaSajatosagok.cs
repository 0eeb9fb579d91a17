/*
 * Holds the tax number, technical user, password, signing key and exchange key used to
 * authenticate requests; Hianyos is true when any of the five is empty or whitespace.
 */
namespace LELTAR.NAV;

public sealed class NavHitelesitesiAdatok
{
    public string TaxNumber { get; set; } = "";
    public string TechnicalUser { get; set; } = "";
    public string Password { get; set; } = "";
    public string SigningKey { get; set; } = "";
    public string ExchangeKey { get; set; } = "";
    public bool Hianyos => string.IsNullOrWhiteSpace(TaxNumber) || string.IsNullOrWhiteSpace(TechnicalUser) || string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(SigningKey) || string.IsNullOrWhiteSpace(ExchangeKey);
}
