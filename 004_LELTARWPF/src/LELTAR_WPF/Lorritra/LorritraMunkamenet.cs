/*
 * Decides whether a fetched page shows a live login. The page needs status 200, a final URL that
 * passes LorritraHtmlFeldolgozo.Link, a main element, no form with id login-form, and a logout
 * control. That control is either a link whose href passes Link and whose text is a logout label,
 * or a form with an accepted action holding such a submit input or button. The exception type
 * reports an expired login as an IOException.
 */
using HtmlAgilityPack;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LELTAR_WPF.Lorritra;

internal sealed class LorritraMunkamenetLejartKivetel : System.IO.IOException
{
    public LorritraMunkamenetLejartKivetel() : base("A LORRITRA-bejelentkezés lejárt. Jelentkezzen be újra.")
    {
    }
}

internal static class LorritraMunkamenetEllenorzo
{
    internal static bool Bejelentkezett(LorritraOldal oldal)
    {
        if (oldal.HttpStatusz != 200 || !LorritraHtmlFeldolgozo.Link(oldal.VeglegesUrl, oldal.VeglegesUrl.AbsoluteUri, out _))
        {
            return false;
        }

        var document = new HtmlDocument();
        document.LoadHtml(oldal.Html);
        if (document.DocumentNode.SelectSingleNode("//main") is null
            || document.DocumentNode.SelectSingleNode("//form[@id='login-form']") is not null)
        {
            return false;
        }

        return document.DocumentNode.Descendants("a").Any(a =>
        {
            return KilepesGomb(a.InnerText) && LorritraHtmlFeldolgozo.Link(oldal.VeglegesUrl, a.GetAttributeValue("href", ""), out _);
        })
        || document.DocumentNode.Descendants("form").Any(f =>
        {
            // A blank or missing action falls back to the page's own final URL, because such a
            // form submits to the current page.
            return LorritraHtmlFeldolgozo.Link(oldal.VeglegesUrl, f.GetAttributeValue("action", "") is var action && !string.IsNullOrWhiteSpace(action)
                ? action : oldal.VeglegesUrl.AbsoluteUri, out _)
                && f.Descendants().Any(n =>
                    (n.Name == "input" && n.GetAttributeValue("type", "") == "submit" && KilepesGomb(n.GetAttributeValue("value", "")))
                    || (n.Name == "button" && KilepesGomb(n.InnerText)));
        });
    }

    internal static bool KilepesGomb(string text)
    {
        // Labels are compared after entity decoding, whitespace collapsing, trimming and invariant
        // upper-casing, so " kil&eacute;p&eacute;s\n" becomes "KILÉPÉS" and matches.
        var normalized = Regex.Replace(HtmlEntity.DeEntitize(text), "\\s+", " ").Trim().ToUpperInvariant();
        return normalized == "KILÉPÉS" || normalized == "KIJELENTKEZÉS";
    }
}
