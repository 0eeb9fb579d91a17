/*
 * Holds immutable extracts of invoice query results and one page of them. The internal
 * constructors normalise their input so no string property is null: missing text becomes empty,
 * and the category is trimmed and upper-cased. Amounts and the batch index stay nullable.
 * NavSzamlaKivonatOldal pairs the current and available page numbers with the list of extracts and
 * substitutes an empty array for null.
 */
using System;
using System.Collections.Generic;

namespace LELTAR.NAV
{
    /// <summary>Egyetlen NAV Online Számla lekérdezési eredmény szakmailag használható kivonata.</summary>
    public sealed class NavSzamlaKivonat
    {
        /// <summary>
        /// The optional trailing parameters default to empty text and no batch index, so callers
        /// can omit the category, batch and currency.
        /// </summary>
        internal NavSzamlaKivonat(string bizonylatszam,string muvelet,DateTime kiallitasDatuma,
            decimal? nettoOsszeg,decimal? afaOsszeg,decimal? bruttoOsszeg,
            string partnerNev,string partnerAdoszam,string transactionId,int index,string nyersXml,
            string szamlaKategoria="",int? kotegIndex=null,string penznem="")
        {
            // Only the date part of the issue time is kept: a value at 14:30 becomes midnight of
            // the same day.
            Bizonylatszam=bizonylatszam??"";Muvelet=muvelet??"";KiallitasDatuma=kiallitasDatuma.Date;
            NettoOsszeg=nettoOsszeg;AfaOsszeg=afaOsszeg;BruttoOsszeg=bruttoOsszeg;
            PartnerNev=partnerNev??"";PartnerAdoszam=partnerAdoszam??"";TransactionId=transactionId??"";
            // The category ' normal ' becomes 'NORMAL', so comparisons need no further case or
            // space handling.
            Index=index;NyersXml=nyersXml??"";SzamlaKategoria=(szamlaKategoria??"").Trim().ToUpperInvariant();
            KotegIndex=kotegIndex;Penznem=penznem??"";
        }
        public string Bizonylatszam{get;}
        public string Muvelet{get;}
        public DateTime KiallitasDatuma{get;}
        public decimal? NettoOsszeg{get;}
        public decimal? AfaOsszeg{get;}
        public decimal? BruttoOsszeg{get;}
        public string PartnerNev{get;}
        public string PartnerAdoszam{get;}
        public string TransactionId{get;}
        public int Index{get;}
        public string NyersXml{get;}
        public string SzamlaKategoria{get;}
        public int? KotegIndex{get;}
        public string Penznem{get;}
    }

    /// <summary>Egy NAV digest- és lapozási kérés eredménye.</summary>
    public sealed class NavSzamlaKivonatOldal
    {
        internal NavSzamlaKivonatOldal(int aktualisOldal,int elerhetoOldal,
            IReadOnlyList<NavSzamlaKivonat> szamlak)
        {
            AktualisOldal=aktualisOldal;ElerhetoOldal=elerhetoOldal;
            Szamlak=szamlak??Array.Empty<NavSzamlaKivonat>();
        }
        public int AktualisOldal{get;}
        public int ElerhetoOldal{get;}
        public IReadOnlyList<NavSzamlaKivonat> Szamlak{get;}
    }
}
