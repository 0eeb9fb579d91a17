/*
 * Reads and writes the label size in the PageMediaSize feature of a print ticket, and derives the
 * carrier paper size from a reference label and paper pair. Beallit edits a copy of the ticket and
 * stores width and height as integer thousandths of a millimetre. Kiolvas parses those values
 * back, also following a ParameterRef to a root-level ParameterInit. Name attributes are resolved
 * as prefixed XML names by Nev. Every unreadable ticket ends in the same exception from Hiba.
 */
using System.Globalization;
using System.Xml.Linq;

namespace LELTAR_WPF;

internal static class CimkeDriverMeretKezelo
{
    private static readonly XNamespace F = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    private static readonly XNamespace K = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";

    internal static XDocument Beallit(XDocument ticket, CimkeMeret cimke)
    {
        CimkeKalibracio.MeretEllenorzes(cimke.SzelessegMm, cimke.MagassagMm);
        // Deep copy, so the caller's ticket stays untouched and every edit goes to d.
        var d = new XDocument(ticket);
        var meret = MeretFeature(d);
        // Only the first Option of the feature is edited; a feature without one is rejected.
        var option = meret.Element(F + "Option") ?? throw Hiba();
        void BeallitErteket(string nev, decimal mm)
        {
            // Minden opcióban legfeljebb egy azonos nevű ScoredProperty lehet.
            // Ha a driver már megadta, a tárolt értéket felülírjuk, duplikált node-ot nem hozunk létre.
            var ertek = option.Elements(F + "ScoredProperty").SingleOrDefault(p => Nev(p) == K + nev);
            if (ertek is null)
            {
                // The new property uses whatever prefix is bound to the keywords namespace at the
                // option, and declares leltarK there if none is.
                ertek = new XElement(F + "ScoredProperty", new XAttribute("name", Prefix(option, K, "leltarK") + ":" + nev));
                option.Add(ertek);
            }
            ertek.RemoveNodes();
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace xsd = "http://www.w3.org/2001/XMLSchema";
            // Example: 50.8 mm is written as 50800 with an xsd integer type; the "0" format rounds
            // away any remaining fraction.
            ertek.Add(new XElement(F + "Value", new XAttribute(xsi + "type", Prefix(ertek, xsd, "leltarXsd") + ":integer"), (mm * 1000m).ToString("0", CultureInfo.InvariantCulture)));
        }
        // The name is read before clearing, because clearing removes the name attribute.
        var opcioNev = Nev(option);
        // A névtelen vagy szabványos kulcsszavú opciót ürítjük; a driver saját
        // névterében megadott opciót megőrizzük.
        if (opcioNev is null || opcioNev.Namespace == K)
        {
            // Only the two properties set below remain, and the option is left unnamed.
            option.RemoveNodes();
            option.SetAttributeValue("name", null);
        }
        BeallitErteket("MediaSizeWidth", cimke.SzelessegMm);
        BeallitErteket("MediaSizeHeight", cimke.MagassagMm);
        return d;
    }

    internal static CimkeMeret Kiolvas(XDocument ticket)
    {
        var option = MeretFeature(ticket).Element(F + "Option") ?? throw Hiba();
        decimal Ertek(string nev)
        {
            var p = option.Elements(F + "ScoredProperty").SingleOrDefault(p => Nev(p) == K + nev);
            var ertek = p?.Element(F + "Value");
            if (ertek is null)
            {
                var referencia = p?.Element(F + "ParameterRef");
                if (referencia is not null)
                {
                    // A property holding only a ParameterRef takes its Value from the root
                    // ParameterInit whose resolved name matches the reference's name.
                    ertek = ticket.Root!.Elements(F + "ParameterInit").SingleOrDefault(param => Nev(param) == Nev(referencia))?.Element(F + "Value");
                }
            }
            // Only a positive whole number passes; a missing value, a decimal or zero all throw.
            // Example: 50800 gives 50.8 mm.
            if (!decimal.TryParse(ertek?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tizezred) || tizezred <= 0m)
            {
                throw Hiba();
            }
            return tizezred / 1000m;
        }
        return new CimkeMeret { SzelessegMm = Ertek("MediaSizeWidth"), MagassagMm = Ertek("MediaSizeHeight") };
    }

    internal static CimkePapirMeret HordozoMeret(CimkeMeret kert, CimkeMeret alapCimke, CimkePapirMeret alapPapir)
    {
        // Paper margin beyond the reference label; for example, 104 mm paper with a 100 mm label
        // gives 4.
        var jobb = alapPapir.SzelessegMm - alapCimke.SzelessegMm;
        var also = alapPapir.MagassagMm - alapCimke.MagassagMm;
        if (jobb <= -0.3m || also <= -0.3m)
        {
            throw Hiba();
        }
        // Margins under 0.3 mm count as zero; the rest is added, so a 60 mm label with a 4 mm
        // margin needs 64 mm.
        return new CimkePapirMeret(kert.SzelessegMm + (jobb < 0.3m ? 0 : jobb), kert.MagassagMm + (also < 0.3m ? 0 : also));
    }

    internal static void Ellenoriz(CimkePapirMeret kert, CimkePapirMeret elfogadott)
    {
        // Uses the same 0.3 mm tolerance as HordozoMeret, checked per dimension.
        if (Math.Abs(kert.SzelessegMm - elfogadott.SzelessegMm) >= 0.3m || Math.Abs(kert.MagassagMm - elfogadott.MagassagMm) >= 0.3m)
        {
            throw new InvalidOperationException(
                $"A driver nem fogadta el a címkéhez tartozó hordozóméretet: kért {kert.SzelessegMm:0.##} × {kert.MagassagMm:0.##} mm, " +
                $"elfogadott {elfogadott.SzelessegMm:0.##} × {elfogadott.MagassagMm:0.##} mm. Ellenőrizd a driver stock/címkebeállításait.");
        }
    }

    /// <summary>
    /// Exactly one PageMediaSize feature must exist under the root; none, several or a missing root
    /// all throw.
    /// </summary>
    private static XElement MeretFeature(XDocument ticket) => ticket.Root?.Elements(F + "Feature").SingleOrDefault(p => Nev(p) == K + "PageMediaSize") ?? throw Hiba();

    private static XName? Nev(XElement elem)
    {
        var evesNev = (string?)elem.Attribute("name");
        if (string.IsNullOrWhiteSpace(evesNev))
        {
            return null;
        }
        var kettospont = evesNev.IndexOf(':');
        // An unprefixed name takes the element's default namespace; an undeclared prefix yields
        // null.
        var prefix = kettospont < 0 ? elem.GetDefaultNamespace() : elem.GetNamespaceOfPrefix(evesNev[..kettospont]);
        return prefix == null ? null : prefix + evesNev[(kettospont + 1)..];
    }

    private static string Prefix(XElement scope, XNamespace ns, string javaslat)
    {
        var prefix = scope.GetPrefixOfNamespace(ns);
        // An existing prefix is reused only if it still maps to ns at this element.
        if (!string.IsNullOrEmpty(prefix) && scope.GetNamespaceOfPrefix(prefix) == ns)
        {
            return prefix;
        }
        prefix = javaslat;
        // Underscores are appended until the prefix is unbound, and then it is declared on scope
        // itself.
        while (scope.GetNamespaceOfPrefix(prefix) != null)
        {
            prefix += "_";
        }
        scope.SetAttributeValue(XNamespace.Xmlns + prefix, ns.NamespaceName);
        return prefix;
    }

    private static InvalidOperationException Hiba() => new("A driver nem ad kiolvasható címkeméretet a PrintTicketben. Ellenőrizd a nyomtató driverét és címkebeállításait.");
}
