/// <summary>
/// Immutable value holding three string parts of a tax number: taxpayer id, VAT code and county
/// code.
/// </summary>
internal readonly record struct TaxNumberParts(string TaxpayerId, string VatCode, string CountyCode);
