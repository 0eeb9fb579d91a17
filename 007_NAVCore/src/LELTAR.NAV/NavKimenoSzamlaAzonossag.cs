/*
 * Confirms that an invoice record was issued by the querying company. Outgoing digests are parsed
 * from their raw XML, and their identifiers are compared with the record before the shared issuer
 * check runs. Incoming invoices go to that check directly, and every failure becomes an
 * InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>Kimenő kivonat azonosítóját a számla és a lekérdező cég adószámához köti.</summary>
public static class NavKimenoSzamlaAzonossag
{
    public static void Ellenoriz(NavSzamlaKivonat item, string adoszam)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            var digest = NavValaszFeldolgozo.OlvasXml(item.NyersXml).Root;
            // Yields the trimmed text of the single child with that local name, or "" if there is
            // none. Duplicate children make SingleOrDefault throw InvalidOperationException, which
            // the catch below rewraps.
            static string E(XElement? root, string name) => root?.Elements().SingleOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
            var issuer = E(digest, "supplierTaxNumber");
            // A missing batchIndex reads as "" and so matches only a null KotegIndex. A KotegIndex
            // of 2 needs the text "2", and zero or negative indexes fail.
            if (digest?.Name.LocalName != "invoiceDigest" || issuer != item.PartnerAdoszam
                || E(digest, "invoiceNumber") != item.Bizonylatszam || string.IsNullOrWhiteSpace(item.Bizonylatszam)
                || E(digest, "batchIndex") != (item.KotegIndex?.ToString(CultureInfo.InvariantCulture) ?? "")
                || (item.KotegIndex is < 1)) throw new InvalidDataException("A NAV kimenő számlakivonatának azonosítói ellentmondanak egymásnak.");
            EllenorizKibocsatot(adoszam, issuer, E(digest, "supplierGroupMemberTaxNumber"));
        } catch (Exception ex) when (ex is XmlException or InvalidOperationException)
        {
            throw new InvalidDataException("A NAV kimenő számlakivonatának kibocsátója nem ellenőrizhető.", ex);
        }
    }

    public static void Ellenoriz(NavBejovoSzamla item, string adoszam)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only the text before the first hyphen is used as the group-member number.
        EllenorizKibocsatot(adoszam, item.BeszallitoAdoszam, item.BeszallitoSajatAdoszam.Split('-')[0]);
    }

    private static void EllenorizKibocsatot(string adoszam, string issuer, string member)
    {
        static bool Torzs(string value) => value.Length == 8 && value.All(char.IsAsciiDigit);
        var a = adoszam?.Trim() ?? "";
        // Every number present must be exactly eight ASCII digits. An empty group member is
        // allowed, and the requester must equal either the issuer or the member. Only the
        // requester's number is trimmed; null becomes "" and fails.
        if (!Torzs(a) || !Torzs(issuer) || member.Length > 0 && !Torzs(member) || a != issuer && a != member)
            throw new InvalidDataException("A NAV kimenő számlájának kibocsátója nem a lekérdező cég.");
    }
}
