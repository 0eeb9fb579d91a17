namespace LELTAR.NAV
{
    /// <summary>
    /// Az adóhatósági ellenőrzésre átadott számlák kibocsátóját azonosító adatok.
    /// </summary>
    public sealed class AdohatosagiEllenorzesiKibocsatoAdatok
    {
        /// <summary>
        /// A NAV InvoiceData dokumentum supplierInfo/supplierName eleme.
        /// </summary>
        public string Nev { get; set; } = "";

        /// <summary>
        /// A NAV InvoiceData dokumentum supplierInfo/supplierAddress eleme.
        /// </summary>
        public string Orszag { get; set; } = "Magyarország";

        /// <summary>
        /// A NAV InvoiceData dokumentum supplierInfo/supplierAddress eleme.
        /// </summary>
        public string Iranyitoszam { get; set; } = "";

        /// <summary>
        /// A NAV InvoiceData dokumentum supplierInfo/supplierAddress eleme.
        /// </summary>
        public string Varos { get; set; } = "";

        /// <summary>
        /// A NAV InvoiceData dokumentum supplierInfo/supplierAddress eleme.
        /// </summary>
        public string Cim { get; set; } = "";

        /// <summary>
        /// Teljes magyar adószám: 99999999-9-99.
        /// </summary>
        public string Adoszam { get; set; } = "";

        /// <summary>
        /// Starts as an empty string, like every field here except Orszag. The matching
        /// SupplierSettings field is not required by its IsComplete check, so it may stay empty.
        /// </summary>
        public string Bankszamla { get; set; } = "";
    }
}
