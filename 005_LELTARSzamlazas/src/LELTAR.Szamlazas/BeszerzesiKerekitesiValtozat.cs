namespace LELTAR.Szamlazas;

/// <summary>A tételek nettó és bruttó összegének egy kerekítési eljárással kapott változata.</summary>
public sealed record BeszerzesiKerekitesiValtozat(
    decimal Netto,
    decimal Brutto,
    string Eljaras);
