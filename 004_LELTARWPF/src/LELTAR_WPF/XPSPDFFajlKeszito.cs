/*
 * Turns a paginated WPF document into a PDF. It first serializes the document to a temporary XPS
 * file. It then streams that file into a print job on the given PDF printer through the native
 * XpsPrint API, which writes to a temporary PDF in the target folder. When the job reports
 * completion, it moves that PDF over the target file. Both temporary files are deleted whether or
 * not the steps succeed. The native job is driven in a fixed order: start it, copy all bytes,
 * close the stream, wait for the completion event, read the status, then release the COM objects.
 */
using System;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace LELTAR_WPF
{
    /// <summary>
    /// XPS-dokumentum készítése és lokális Microsoft Print to PDF nyomtatóval
    /// történő PDF-fájlba írása.
    /// </summary>
    internal static class XpsPdfFajlKeszito
    {
        /// <summary>
        /// Returns an HRESULT, where a negative value means failure. It hands back the job object
        /// and a stream that receives the XPS bytes.
        /// </summary>
        [DllImport("XpsPrint.dll", CharSet = CharSet.Unicode,
            SetLastError = false)]
        private static extern int StartXpsPrintJob(
            string printerName,
            string jobName,
            string outputFileName,
            IntPtr progressEvent,
            IntPtr completionEvent,
            IntPtr printablePagesOn,
            uint printablePagesOnCount,
            out IXpsPrintJob xpsPrintJob,
            out IXpsPrintJobStream documentStream,
            IntPtr printTicketStream);

        internal static void Keszit(
            DocumentPaginator paginator,
            PrintQueue pdfNyomtato,
            PrintTicket jegy,
            string celFajl,
            string munkanev,
            bool teljesBetukeszlet = false)
        {
            if (paginator == null)
                throw new ArgumentNullException(nameof(paginator));
            if (pdfNyomtato == null)
                throw new ArgumentNullException(nameof(pdfNyomtato));
            if (jegy == null)
                throw new ArgumentNullException(nameof(jegy));
            if (string.IsNullOrWhiteSpace(celFajl))
                throw new ArgumentException(
                    "A PDF célfájl neve nem lehet üres.", nameof(celFajl));

            // Resolves a relative name against the current directory before its folder is checked.
            string cel = Path.GetFullPath(celFajl);
            string celMappa = Path.GetDirectoryName(cel) ?? "";
            if (string.IsNullOrWhiteSpace(celMappa) ||
                !Directory.Exists(celMappa))
            {
                throw new DirectoryNotFoundException(
                    "A PDF célmappája nem található: " + celMappa);
            }

            // The "N" GUID format gives 32 hex digits with no hyphens, so parallel runs never
            // share a temporary name.
            string ideiglenesXps = Path.Combine(Path.GetTempPath(),
                "LELTAR_" + Guid.NewGuid().ToString("N") + ".xps");
            // Kept in the target folder so the final File.Move is a rename within the same
            // directory.
            string ideiglenesPdf = Path.Combine(celMappa,
                ".LELTAR_" + Guid.NewGuid().ToString("N") + ".tmp.pdf");

            try
            {
                IrXps(paginator, jegy, ideiglenesXps, teljesBetukeszlet);

                // Opened only after IrXps has returned, because IrXps disposes the XpsDocument and
                // so closes the package first.
                using (FileStream xpsAdat = new FileStream(
                    ideiglenesXps, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string nevLeiras = string.IsNullOrWhiteSpace(munkanev)
                        ? "LELTÁR számla PDF"
                        : munkanev;
                    XpsNyomtatFajlba(
                        xpsAdat, pdfNyomtato.FullName, nevLeiras, ideiglenesPdf);
                }

                // The job can report completion without producing output, so a missing or
                // zero-length file is treated as an error.
                if (!File.Exists(ideiglenesPdf) ||
                    new FileInfo(ideiglenesPdf).Length == 0L)
                {
                    throw new IOException(
                        "A Microsoft Print to PDF nem hozta létre a PDF-fájlt.");
                }

                // Overwrites an existing target; this runs only after a non-empty PDF was
                // confirmed.
                File.Move(ideiglenesPdf, cel, true);
            }
            finally
            {
                // After a successful move the temporary PDF no longer exists, so only the XPS is
                // removed.
                TorolHaLetezik(ideiglenesXps);
                TorolHaLetezik(ideiglenesPdf);
            }
        }

        internal static void IrXps(
            DocumentPaginator paginator,
            PrintTicket jegy,
            string xpsFajl,
            bool teljesBetukeszlet)
        {
            using (XpsDocument xpsDokumentum =
                new XpsDocument(xpsFajl, FileAccess.ReadWrite))
            {
                // The default path uses the standard XPS writer. With teljesBetukeszlet set, a
                // serialization manager is built by hand so the font subsetting policy can be set
                // to None.
                if (!teljesBetukeszlet)
                {
                    XpsDocumentWriter writer =
                        XpsDocument.CreateXpsDocumentWriter(xpsDokumentum);
                    writer.Write(paginator, jegy);
                    return;
                }

                XpsSerializationManager manager = new XpsSerializationManager(
                    new XpsPackagingPolicy(xpsDokumentum), false);
                manager.SetFontSubsettingPolicy(
                    FontSubsetterCommitPolicies.None);
                // Attaches the ticket only at the fixed-document-sequence level and leaves
                // document and page tickets unset.
                manager.XpsSerializationPrintTicketRequired +=
                    delegate(object _,
                        XpsSerializationPrintTicketRequiredEventArgs esemeny)
                    {
                        if (esemeny.PrintTicketLevel ==
                            PrintTicketLevel.FixedDocumentSequencePrintTicket)
                        {
                            esemeny.PrintTicket = jegy;
                        }
                    };
                manager.SaveAsXaml(paginator);
                // Commit must follow SaveAsXaml, before the using block disposes the document.
                manager.Commit();
            }
        }

        private static void XpsNyomtatFajlba(
            Stream xpsAdat,
            string nyomtatoNev,
            string munkanev,
            string kimenetiFajl)
        {
            // A manual-reset event stays signalled once the job finishes, so WaitOne returns even
            // if completion comes before the wait starts.
            using (EventWaitHandle completionEvent = new EventWaitHandle(
                false, EventResetMode.ManualReset))
            {
                IXpsPrintJob job = null;
                IXpsPrintJobStream cel = null;
                try
                {
                    int hr = StartXpsPrintJob(
                        nyomtatoNev, munkanev, kimenetiFajl,
                        IntPtr.Zero,
                        completionEvent.SafeWaitHandle.DangerousGetHandle(),
                        IntPtr.Zero, 0, out job, out cel, IntPtr.Zero);
                    if (hr < 0)
                        Marshal.ThrowExceptionForHR(hr);

                    MasolNyomtatasiAdatot(xpsAdat, job, cel);
                    // Blocks with no timeout until the native job signals completion.
                    completionEvent.WaitOne();
                    EllenorizJobAllapot(job);
                }
                finally
                {
                    // Runs on failure too; the stream is released before the job.
                    FelszabaditComObjektum(cel);
                    FelszabaditComObjektum(job);
                }
            }
        }

        private static void MasolNyomtatasiAdatot(
            Stream forras,
            IXpsPrintJob job,
            IXpsPrintJobStream cel)
        {
            if (cel == null)
            {
                throw new InvalidOperationException(
                    "A PDF nyomtatási adatfolyam nem jött létre.");
            }

            // Copies in 16 KB chunks. A 40,000-byte file takes three writes: 16384, 16384 and 7232
            // bytes.
            byte[] puffer = new byte[16384];
            try
            {
                int beolvasott;
                while ((beolvasott = forras.Read(
                    puffer, 0, puffer.Length)) > 0)
                {
                    uint irt;
                    cel.Write(puffer, (uint)beolvasott, out irt);
                    if (irt != (uint)beolvasott)
                        throw new IOException(
                            "A PDF nyomtatási adatfolyam írása nem volt teljes.");
                }
                // Closing the stream marks the end of the XPS data; the job cannot finish without
                // it.
                cel.Close();
            }
            catch
            {
                // Cancels the native job before the exception is rethrown, so the job is not left
                // running.
                if (job != null)
                    job.Cancel();
                throw;
            }
        }

        private static void EllenorizJobAllapot(IXpsPrintJob job)
        {
            if (job == null)
            {
                throw new InvalidOperationException(
                    "A PDF nyomtatási feladat nem jött létre.");
            }

            XpsJobStatus allapot;
            job.GetJobStatus(out allapot);
            switch (allapot.Completion)
            {
                case XpsJobCompletion.Completed:
                    return;
                case XpsJobCompletion.Cancelled:
                    throw new OperationCanceledException(
                        "A PDF-készítés megszakadt.");
                case XpsJobCompletion.Failed:
                    // A negative JobStatus is an HRESULT and becomes the matching exception;
                    // otherwise a generic IOException is thrown.
                    if (allapot.JobStatus < 0)
                        Marshal.ThrowExceptionForHR(allapot.JobStatus);
                    throw new IOException(
                        "A Microsoft Print to PDF nyomtatási feladata hibával "
                        + "leállt.");
                // Also covers InProgress, which means the completion event fired before the job
                // finished.
                default:
                    throw new IOException(
                        "A PDF-készítés nem fejeződött be szabályosan.");
            }
        }

        /// <summary>
        /// Errors are swallowed so cleanup in a finally block cannot replace the exception that is
        /// already propagating.
        /// </summary>
        private static void TorolHaLetezik(string fajl)
        {
            try
            {
                if (File.Exists(fajl))
                    File.Delete(fajl);
            }
            catch
            {
            }
        }

        private static void FelszabaditComObjektum(object objektum)
        {
            if (objektum != null && Marshal.IsComObject(objektum))
            {
                // Drops all runtime-callable-wrapper references at once instead of one.
                Marshal.FinalReleaseComObject(objektum);
            }
        }

        /// <summary>
        /// Numeric values must match the native completion enum, because the status struct is
        /// filled by native code.
        /// </summary>
        private enum XpsJobCompletion
        {
            InProgress = 0,
            Completed = 1,
            Cancelled = 2,
            Failed = 3,
        }

        /// <summary>
        /// Field order and types must match the native job status structure, since it is marshalled
        /// as a sequential block.
        /// </summary>
        private struct XpsJobStatus
        {
            public uint JobId;
            public int CurrentDocument;
            public int CurrentPage;
            public int CurrentPageTotal;
            public XpsJobCompletion Completion;
            public int JobStatus;
        }

        /// <summary>
        /// Methods of an IUnknown-based COM interface must be declared in vtable order, so Cancel
        /// must stay before GetJobStatus.
        /// </summary>
        [ComImport]
        [Guid("5AB89B06-8194-425F-AB3B-D7A96E350161")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IXpsPrintJob
        {
            void Cancel();

            void GetJobStatus(out XpsJobStatus jobStatus);
        }

        [ComImport]
        [Guid("7A77DC5F-45D6-4DFF-9307-D8CB846347CA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IXpsPrintJobStream
        {
            /// <summary>
            /// Declared though never called, so that Write and Close keep their vtable slots after
            /// the inherited sequential-stream Read. SizeParamIndex makes only cb bytes of the
            /// array cross over.
            /// </summary>
            void Read(
                [MarshalAs(
                    UnmanagedType.LPArray, SizeParamIndex = 1)]
                byte[] pv, uint cb, out uint pcbRead);

            void Write(
                [MarshalAs(
                    UnmanagedType.LPArray, SizeParamIndex = 1)]
                byte[] pv, uint cb, out uint pcbWritten);

            void Close();
        }
    }
}
