/*
 * Builds a control export. Each invoice becomes an InvoiceData document, and the roots are copied
 * in input order under a new Invoices element. The result is written as indented UTF-8 text,
 * returned together with the invoice identifiers. Keszit produces the documents lazily and
 * Osszefuz consumes them, so errors for a single invoice surface during assembly.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LELTAR.Szamlazas;
namespace LELTAR.NAV;
/// <summary>Egy vagy több számla OSA-3.0 InvoiceData elemeiből ellenőrzési adatexportot készít.</summary>
public static class NavEllenorzesiExportXmlKeszito
{
    private static readonly XName InvoiceDataNev = XName.Get("InvoiceData","http://schemas.nav.gov.hu/OSA/3.0/data");

    /// <param name="szamlak">Az exportálandó számlák, az export sorrendjében.</param>
    /// <exception cref="ArgumentNullException">Hiányzó lista.</exception>
    /// <exception cref="ArgumentException">A lista null számlát tartalmaz.</exception>
    /// <exception cref="InvalidOperationException">A lista üres.</exception>
    public static AdohatosagiEllenorzesiAdatszolgaltatasEredmeny Keszit(IEnumerable<SzamlaAdatok> szamlak)
    {
        ArgumentNullException.ThrowIfNull(szamlak);
        // Torzsek is a local iterator, so the null-element check runs only while Osszefuz
        // enumerates it; a null list is rejected eagerly above.
        return Osszefuz(Torzsek());
        IEnumerable<(string azonosito,XDocument dokumentum)> Torzsek()
        {
            foreach (SzamlaAdatok szamla in szamlak)
            {
                if (szamla is null) { throw new ArgumentException("A számlalista nem tartalmazhat null elemet.",nameof(szamlak)); }
                yield return (szamla.Bizonylatszam, NavSzamlaXmlKeszito.Keszit(szamla,true));
            }
        }
    }

    /// <summary>Az ellenőrzési export összeállítása már előállított, teljes InvoiceData dokumentumokból.</summary>
    internal static AdohatosagiEllenorzesiAdatszolgaltatasEredmeny Osszefuz(
        IEnumerable<(string azonosito, XDocument dokumentum)> szamlak)
    {
        ArgumentNullException.ThrowIfNull(szamlak);
        XElement gyoker = new("Invoices");
        List<string> azonositok=[];
        foreach((string azonosito,XDocument dokumentum) in szamlak)
        {
            XElement? elem=dokumentum?.Root;
            // A null document, a missing root, or a root other than InvoiceData in the OSA 3.0
            // data namespace stops the export, and the message names the invoice identifier.
            if(elem==null || elem.Name!=InvoiceDataNev)
                throw new InvalidOperationException("A számla ellenőrzési XML-je nem InvoiceData gyökérelemmel készült: "+azonosito);
            // The root is deep-copied, so the caller's document keeps its own tree.
            gyoker.Add(new XElement(elem));
            azonositok.Add(azonosito);
        }
        // Checked after the loop, so an empty sequence fails only once fully read.
        if(azonositok.Count==0) throw new InvalidOperationException("Az ellenőrzési adatexporthoz legalább egy számla szükséges.");
        return new(XmlSzoveg(new XDocument(new XDeclaration("1.0","UTF-8",null),gyoker)),azonositok);
    }

    private static string XmlSzoveg(XDocument dokumentum)
    {
        XmlWriterSettings beallitasok=new()
        {
            Encoding=new UTF8Encoding(false),
            Indent=true,
            OmitXmlDeclaration=false,
            NewLineChars=Environment.NewLine
        };
        StringBuilder builder=new();
        using(StringWriter sw=new Utf8StringWriter(builder))
        using(XmlWriter xw=XmlWriter.Create(sw,beallitasok))
            dokumentum.Save(xw);
        return builder.ToString();
    }

    /// <summary>
    /// A plain StringWriter reports UTF-16, which the XmlWriter would write into the declaration.
    /// Overriding Encoding makes the declaration say UTF-8, with no byte-order mark.
    /// </summary>
    private sealed class Utf8StringWriter(StringBuilder builder) : StringWriter(builder,CultureInfo.InvariantCulture)
    { public override Encoding Encoding => new UTF8Encoding(false); }
}
