/*
 * Declares three plain property bags for Excel-import correction dialogs. The first carries the
 * state of a new-product card: the original barcodes, the dataset, the import state and row, the
 * source grid, a template and a modified product row, and the barcode-check results. The second
 * carries a barcode being assigned and an optional existing product id. The third holds a single
 * reference string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Shapes;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Path = System.IO.Path;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed class ExcelUjTermekKartyaAllapot
    {
        /// <summary>
        /// This starts as an empty array, not null, so a card that is never filled can still be
        /// enumerated.
        /// </summary>
        public IReadOnlyList<string> EredetiVonalkodok { get; set; } = Array.Empty<string>();
        public DataSet Adatbazis { get; set; }
        public ExcelBevetelezesImportAllapot ExcelAllapot { get; set; }
        public ExcelBevetelezesSorModel ExcelSor { get; set; }
        public DataGrid ExcelRacs { get; set; }
        public DataRow MintaTermek { get; set; }
        public DataRow ModositottTermek { get; set; }
        public bool KeresobolNyitva { get; set; }
        public bool VonalkodEllenorizve { get; set; }
        public VonalkodUtkozesTerv VonalkodUtkozes { get; set; }
    }
    private sealed class ExcelVonalkodHozzarendelesAllapot
    {
        public DataSet Adatbazis { get; set; }
        public ExcelBevetelezesImportAllapot ExcelAllapot { get; set; }
        public DataGrid Racs { get; set; }
        /// <summary>
        /// The default is an empty string, so the value is not null before it is assigned.
        /// </summary>
        public string Vonalkod { get; set; } = "";
        /// <summary>
        /// Stays null until an existing product id is assigned.
        /// </summary>
        public int? LetezoTermekId { get; set; }
    }
    private sealed class FuggoVonalkodTalalat
    {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Hivatkozas { get; set; } = "";
    }
}
}
